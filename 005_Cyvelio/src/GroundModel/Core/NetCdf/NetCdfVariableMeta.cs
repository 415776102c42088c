/*
 * Per-variable attributes that SegyToNetCdf copies onto its coordinate and data variables.
 */
namespace Cyvelio.GroundModel.Core.NetCdf
{
    public class NetCdfVariableMeta
    {
        public string LongName { get; set; }
        public string StandardName { get; set; }
        public string Units { get; set; }
    }
}
