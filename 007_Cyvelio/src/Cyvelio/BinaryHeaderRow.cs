/*
 * Plain data row for one binary header field: its name, position, value and description.
 */
namespace Cyvelio
{
    public class BinaryHeaderRow
    {
        public string Field { get; set; }
        public int Position { get; set; }
        public int Value { get; set; }
        public string Description { get; set; }
    }
}
