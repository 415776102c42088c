/*
 * Holds, as one immutable value, how rows were classified: where the metadata block ends, the
 * optional header and unit rows, and the range of data rows.
 */
using ArcGIS.Core.Data;
using Cyvelio.GroundModel.CCSS.Crs;
using Cyvelio.GroundModel.Core.Common;
using Cyvelio.GroundModel.Core.CsvScanner.Csv;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Cyvelio.GroundModel.Core.CsvScanner.Scanning;

namespace Cyvelio.GroundModel.Core.CsvScanner {
	/// <summary>
	/// A null HeaderRowIndex or UnitRowIndex means no such row was found.
	/// </summary>
	public sealed record RowClassification(
		int MetadataBlockEnd,
		int? HeaderRowIndex,
		int? UnitRowIndex,
		int FirstDataRowIndex,
		int LastDataRowIndex);
}
