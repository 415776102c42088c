/*
 * Names four unit dimension kinds with explicit codes 2000 through 2003.
 */
namespace Cyvelio.VolumeReader
{
    public enum UnitDimension
    {
        unknown = 2000,
        time = 2001,
        length = 2002,
        arcangle = 2003,
    }
}
