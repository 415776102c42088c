/*
 * Captures one row: values keyed by string, a nullable current ArcGIS Geometry and a HasM flag.
 */
using System.Collections.Generic;
using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public sealed record RowContext(
    IReadOnlyDictionary<string, object?> Values,
    Geometry? CurrentShape,
    bool HasM);
