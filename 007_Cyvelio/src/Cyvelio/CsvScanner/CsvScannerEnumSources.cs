/*
 * Exposes the members of several scanner enums as arrays, rebuilt by Enum.GetValues on every
 * property read.
 */
namespace Cyvelio.CsvScanner;

using System;
using System.Linq;
using Cyvelio.GroundModel.Core.CsvScanner;
using Cyvelio.GroundModel.Core.CsvScanner.Las;
using Cyvelio.GroundModel.Core.CsvScanner.Output;

public static class CsvScannerEnumSources
{
    public static InferredType[] InferredTypes => Enum.GetValues<InferredType>();

    public static ColumnRole[] ColumnRoles => Enum.GetValues<ColumnRole>();

    public static OutputGeometryKind[] OutputGeometryKinds => Enum.GetValues<OutputGeometryKind>();

    /// <summary>
    /// Despite the property name, this returns every UnitDimension member; there is no separate
    /// vertical-domain type here.
    /// </summary>
    public static UnitDimension[] VerticalDomains => Enum.GetValues<UnitDimension>();

    public static ZUnit[] ZUnits => Enum.GetValues<ZUnit>();

    /// <summary>
    /// Leaves out AnomalyAction.Continue, so only the other actions are listed, in the order
    /// Enum.GetValues gives them.
    /// </summary>
    public static AnomalyAction[] AnomalyActions =>
        Enum.GetValues<AnomalyAction>()
            .Where(action => action != AnomalyAction.Continue)
            .ToArray();

    public static ElevationReference[] ElevationReferences => Enum.GetValues<ElevationReference>();
}
