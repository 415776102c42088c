/*
 * Tells whether a related item is a feature class or a table.
 */
using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public enum RelatedItemKind
{
    FeatureClass,
    Table,
}
