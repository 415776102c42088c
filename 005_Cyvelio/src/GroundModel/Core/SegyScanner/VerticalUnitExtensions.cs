/*
 * Maps a vertical unit to its Z domain: the second-based units give time, the meter-based units
 * give depth, and the default arm also gives time.
 */
namespace Cyvelio.GroundModel.Core.SegyScanner
{
    public static class VerticalUnitExtensions
    {
        public static SeismicZDomain Domain(this VerticalUnit unit) => unit switch
        {
            VerticalUnit.S or VerticalUnit.MS or VerticalUnit.US
               or VerticalUnit.NS or VerticalUnit.PS => SeismicZDomain.Time,

            VerticalUnit.M or VerticalUnit.CM or VerticalUnit.MM => SeismicZDomain.Depth,

            _ => SeismicZDomain.Time,
        };
    }
}
