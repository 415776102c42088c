namespace Cyvelio.GroundModel.Core.NetCdf
{
    /// <summary>
    /// Per-variable attributes written as long_name, standard_name and units.
    /// </summary>
    public class NetCdfVariableMeta
    {
        /// <summary>
        /// The long name of the variable.
        /// </summary>
        public string LongName { get; set; }

        /// <summary>
        /// The standard name of the variable.
        /// </summary>
        public string StandardName { get; set; }

        /// <summary>
        /// The units of the variable.
        /// </summary>
        public string Units { get; set; }
    }
}
