using System;
using System.Collections.Generic;

namespace Cyvelio
{
    /// <summary>
    /// Describes the combined effect of replacing one SeismicURL path-only part
    /// on every row selected by a runtime-supplied filter.
    /// </summary>
    public sealed class SeismicUrlUpdatePlan
    {
        /// <summary>
        /// Gets the row-specific SeismicURL replacements.
        /// </summary>
        public IReadOnlyList<SeismicUrlUpdate> Updates { get; init; } = Array.Empty<SeismicUrlUpdate>();

        /// <summary>
        /// Gets the number of rows selected by the runtime filter before
        /// row-by-row SeismicURL inspection.
        /// </summary>
        public int ScannedCount { get; init; }

        /// <summary>
        /// Gets the number of rows that will be updated.
        /// </summary>
        public int UpdatedCount => Updates.Count;

        /// <summary>
        /// Gets the number of rows skipped because their SeismicURL is empty or
        /// contains only whitespace.
        /// </summary>
        public int SkippedBlankCount { get; init; }

        /// <summary>
        /// Gets the number of rows skipped because their SeismicURL has no
        /// filename to preserve.
        /// </summary>
        public int SkippedInvalidFilenameCount { get; init; }

        /// <summary>
        /// Gets a value indicating whether the plan was cancelled before
        /// scanning every selected row.
        /// </summary>
        public bool Cancelled { get; init; }

        /// <summary>
        /// Gets the cancellation reason, or an empty string when none is set.
        /// </summary>
        public string CancellationReason { get; init; } = "";

        /// <summary>
        /// Gets the error text, or an empty string when none is set.
        /// </summary>
        public string ErrorMessage { get; init; } = "";
    }
}
