namespace Cyvelio
{
    /// <summary>
    /// Survey layout in line and sample numbers: start, count and step on each axis.
    /// </summary>
    public struct SegyInputParameters
    {
        /// <summary>The starting Inline number.</summary>
        public int InlineStart;
        /// <summary>The number of Inline traces.</summary>
        public int InlineCount;
        /// <summary>The number between neighboring Inline traces. Usually 1.</summary>
        public int InlineIncrement;

        /// <summary>The starting Crossline number.</summary>
        public int CrosslineStart;
        /// <summary>The number of Crossline traces.</summary>
        public int CrosslineCount;
        /// <summary>The number between neighboring Crossline traces. Usually 1.</summary>
        public int CrosslineIncrement;

        /// <summary>The starting number of the vertical axis.</summary>
        public float VerticalStart;
        /// <summary>The number of vertical voxels.</summary>
        public float VerticalCount;
        /// <summary>The number between neighboring vertical voxels.</summary>
        public float VerticalIncrement;
    };
}
