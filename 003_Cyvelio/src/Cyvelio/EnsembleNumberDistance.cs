/*
 * Groups two trace indices, two numbers and a distance as long fields.
 */
namespace Cyvelio
{
    internal struct EnsembleNumberDistance
    {
        public long trace0;
        public long trace1;
        public long number0;
        public long number1;
        public long distance;
    }
}
