namespace Cyvelio
{
    /// <summary>
    /// Settings passed to the SEG-Y to VDS conversion; build instances with
    /// SegyToVdsRunOptionsBuilder, which requires Output.
    /// </summary>
    public class SegyToVdsRunOptions
    {
        /// <summary>
        /// Gets or sets the collection of input files to be processed.
        /// </summary>
        /// <remarks>
        /// Leave this property empty if analyzing data from Cloud storage.
        /// </remarks>
        public string[] InputFiles { get; set; }

        /// <summary>
        /// Gets or sets the output file path where the processed data will be saved.
        /// </summary>
        public string Output { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the operation is in 2D mode.
        /// </summary>
        /// <remarks>
        /// When <c>true</c>, the operation is expected to work with two-dimensional data.
        /// Otherwise, the operation may assume three-dimensional data.
        /// </remarks>
        public bool Is2D { get; set; }

        /// <summary>
        /// Gets or sets the list of header fields to be used in the seismic data.
        /// </summary>
        public string[] HeaderFields { get; set; }

        /// <summary>
        /// Gets or sets the number of level-of-detail (LOD) levels to use for the operation.
        /// </summary>
        public int LodLevels { get; set; } = 8;

        /// <summary>
        /// Gets or sets the compression method to use when saving the seismic data.
        /// </summary>
        public string CompressionMethod { get; set; } = "none";

        /// <summary>
        /// Gets or sets a value indicating whether defined warning will be treated as fatal
        /// </summary>
        public bool IgnoreWarnings { get; set; }

        /// <summary>
        /// Gets or sets the scale to be applied to the seismic data.
        /// </summary>
        public double Scale { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the seismic data is recorded with receiver array directivity
        /// attached in the shot dimension.
        /// </summary>
        /// <remarks>
        /// Output dimensionality will be 2 larger than input dimensionality.
        /// This feature is in replacement of the prestack ingest flag.
        /// </remarks>
        public bool Prestack { get; set; }

        /// <summary>
        /// Gets or sets the multiplier applied to the sample rate for delay recording time.
        /// </summary>
        public double DelayRecTimeScale { get; set; } = 1.0;

        /// <summary>
        /// Gets or sets the connection string used to connect to the Cloud service or storage.
        /// </summary>
        /// <remarks>
        /// Set this when storing generated VDS onto the Cloud storage. Can be blank if otherwise.
        /// </remarks>
        public string ConnectionString { get; set; } = "";

        /// <summary>
        /// Gets or sets the primary key of the catalog.
        /// </summary>
        /// <remarks>
        /// To indicate primary key for index 
        /// dimesions pass "sequence" (8000000), otherwise the value 
        /// name should be passed.
        /// Defaults to "inlinenumber".
        /// </remarks>
        public string PrimaryKey { get; set; } = "inlinenumber";

        /// <summary>
        /// Gets or sets the characters used to specify the sample interval unit.
        /// </summary>
        /// <remarks>
        /// Leave blank for Unknown.
        /// Defaults to "ms".
        /// </remarks>
        public string SampleUnit { get; set; } = "ms";

        /// <summary>
        /// Gets or sets the input file connection string to be used for processing.
        /// </summary>
        /// <remarks>
        /// This property is used to analyze data ingestion from Cloud services.
        /// </remarks>
        public string InputConnection { get; set; } = "";

        /// <summary>
        /// Gets or sets a value indicating whether to add a third index dimension
        /// that defines position within 2D line. In this case input must be 2D seismic.
        /// </summary>
        public bool Is2DIndexAxis { get; set; }

        /// <summary>
        /// Gets or sets the custom CRS information in Well Known text (WKT) format.
        /// Can also be specified in a file. 
        /// </summary>
        /// <remarks>
        /// Leave blank (empty) to have CRS for the SEG-Y data deduced automatically (if available).
        /// </remarks>
        public string CrsWkt { get; set; } = "";

        /// <summary>
        /// Gets or sets a value indicating whether to convert coordinates from seconds of arc to degrees.
        /// </summary>
        public bool ConvertFromSecsOfArc { get; set; }

    }
}
