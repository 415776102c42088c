/*
 * Gathers the inputs for an import prediction into one immutable record: geometry settings,
 * optional fixed X, Y and Z values, use-for-all rules, per-cell actions and inserted values keyed
 * by (row, column), and an optional settings issue.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Cyvelio.Common.Autofac;
using Cyvelio.GroundModel.CCSS.Crs;
using Cyvelio.GroundModel.Core.Common;
using Cyvelio.GroundModel.Core.CsvScanner.Csv;
using Cyvelio.GroundModel.Core.CsvScanner.Data;
using Cyvelio.GroundModel.Core.CsvScanner.Output;
using Cyvelio.GroundModel.Core.CsvScanner.Scanning;
using Cyvelio.GroundModel.Core.CsvScanner.Views;
using System.Collections.Generic;
using System.Windows;

namespace Cyvelio.GroundModel.Core.CsvScanner {
	/// <summary>
	/// A null fixed coordinate or SettingsIssue marks that value as absent, and the read-only
	/// collection interfaces expose no members for changing their contents.
	/// </summary>
	public sealed record ImportPredictionInputs(
		GeometryConfig Geometry,
		double? FixedX,
		double? FixedY,
		double? FixedZ,
		IReadOnlyList<UseForAllRule> Rules,
		IReadOnlyDictionary<(int Row, int Col), AnomalyAction> CellOverrides,
		IReadOnlyDictionary<(int Row, int Col), string> InsertedValues,
		string? SettingsIssue);
}
