namespace Cyvelio.GroundModel.Core.NetCdf
{
    /// <summary>
    /// Global attributes written into the converted file. Null Title, Institution and Comment are
    /// replaced with defaults when written.
    /// </summary>
    public class NetCdfGlobalMeta
    {
        /// <summary>
        /// Title of the netCDF file.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Name of the institution that created the netCDF file.
        /// </summary>
        public string Institution { get; set; }

        /// <summary>
        /// Name of the source that created the netCDF file.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// History of the netCDF file.
        /// </summary>
        public string History { get; set; }

        /// <summary>
        /// Comment about the netCDF file.
        /// </summary>
        public string Comment { get; set; }
    }
}
