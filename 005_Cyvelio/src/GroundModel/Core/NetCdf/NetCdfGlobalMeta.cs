/*
 * Global NetCDF attributes that SegyToNetCdf copies into the file; a null Title, Institution or
 * Comment gets a default there.
 */
namespace Cyvelio.GroundModel.Core.NetCdf
{
    public class NetCdfGlobalMeta
    {
        public string Title { get; set; }
        public string Institution { get; set; }
        public string Source { get; set; }
        public string History { get; set; }
        public string Comment { get; set; }

    }
}
