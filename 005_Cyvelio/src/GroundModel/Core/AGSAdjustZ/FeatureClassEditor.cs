/*
 * Implements the editor interface against file geodatabases. Each method splits the full path into
 * geodatabase folder and dataset name, opens its own geodatabase handle, reads or edits through a
 * cursor, and disposes everything before returning, so no state is shared between calls. Read
 * methods copy their results into lists, so callers never hold an open cursor. Geometry rewriting
 * runs inside one ApplyEdits call and stores only the rows for which the callback returns a shape.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;

namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

/// <summary>
/// Default <see cref="IFeatureClassEditor"/> backed by ArcGIS Pro's
/// geodatabase edit-session API.
/// </summary>
public sealed class FeatureClassEditor : IFeatureClassEditor
{
    public FcMetadata GetMetadata(string fcPath)
    {
        var (gdbPath, name) = AgsDependencyResolver.SplitGdbPath(fcPath);
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        using var table = gdb.OpenDataset<Table>(name);
        var def = table.GetDefinition();
        var fields = def.GetFields().Select(f => new FieldInfo(f.Name, f.IsNullable)).ToList();

        // Opening as Table accepts both plain tables and feature classes; only a feature-class
        // definition carries Z, M and a spatial reference.
        if (def is FeatureClassDefinition fcDef)
        {
            return new FcMetadata(fields, fcDef.HasZ(), fcDef.HasM(), fcDef.GetSpatialReference());
        }
        // A plain table reports no Z or M, and WGS84 is used as its spatial reference.
        return new FcMetadata(fields, false, false, SpatialReferences.WGS84);
    }

    public IEnumerable<LocaRowSnapshot> ReadLocaRows(string locaFcPath)
    {
        var (gdbPath, name) = AgsDependencyResolver.SplitGdbPath(locaFcPath);
        var result = new List<LocaRowSnapshot>();
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        using var fc = gdb.OpenDataset<FeatureClass>(name);
        using var cursor = fc.Search(null, false);
        while (cursor.MoveNext())
        {
            using var f = (Feature)cursor.Current;
            // Rows with a null or non-point shape are skipped, so the snapshot can hold fewer
            // entries than the table has rows.
            if (f.GetShape() is not MapPoint pt) continue;
            // A missing LOCA_ID becomes an empty string rather than null.
            var locaId = (f["LOCA_ID"])?.ToString() ?? "";
            result.Add(new LocaRowSnapshot(locaId, pt.X, pt.Y));
        }
        return result;
    }

    public IReadOnlyList<string> GetFieldsWithAnyValue(string fcPath, IReadOnlyList<string> candidateFieldNames)
    {
        // An empty candidate list returns at once without opening the geodatabase.
        if (candidateFieldNames.Count == 0) return Array.Empty<string>();

        var (gdbPath, name) = AgsDependencyResolver.SplitGdbPath(fcPath);
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        using var table = gdb.OpenDataset<Table>(name);
        var withValue = new HashSet<string>();
        // Search with SubFields limited to the candidates keeps the cursor light.
        var subFields = string.Join(",", candidateFieldNames);
        using (var cursor = table.Search(new QueryFilter { SubFields = subFields }, false))
        {
            while (cursor.MoveNext())
            {
                using var row = cursor.Current;
                foreach (var candidate in candidateFieldNames)
                {
                    // Once a candidate has shown a value, it is not read again in later rows.
                    if (withValue.Contains(candidate)) continue;
                    var v = row[candidate];
                    if (v is not null && v != DBNull.Value) withValue.Add(candidate);
                }
                // The scan stops as soon as every candidate has a value. For example, with
                // candidates SPEC_DPTH and SAMP_TOP both filled in the first row, only that one
                // row is read.
                if (withValue.Count == candidateFieldNames.Count) break;
            }
        }
        // The input list is filtered instead of the set being returned, so the caller's order is
        // kept.
        return candidateFieldNames.Where(withValue.Contains).ToList();
    }

    public void RewriteGeometry(string fcPath, IReadOnlyList<string> readFields,
        Func<RowContext, Geometry?> rewriteFn, CancellationToken ct)
    {
        var (gdbPath, name) = AgsDependencyResolver.SplitGdbPath(fcPath);
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        using var fc = gdb.OpenDataset<FeatureClass>(name);
        var def = fc.GetDefinition();
        // HasM is read once from the definition and passed to every row's context.
        var hasM = def.HasM();
        gdb.ApplyEdits(() =>
        {
            using var cursor = fc.Search(null, false);
            while (cursor.MoveNext())
            {
                // Cancellation is checked before each row, so a cancel can stop the loop partway
                // through the edit.
                ct.ThrowIfCancellationRequested();
                using var feature = (Feature)cursor.Current;
                // Requested field values are copied into a dictionary, so the callback works on a
                // snapshot and never on the feature itself.
                var ctx = new RowContext(
                    readFields.ToDictionary(f => f, f => feature[f]),
                    feature.GetShape(),
                    hasM);
                var rewritten = rewriteFn(ctx);
                if (rewritten is null) continue;  // skip row (caller logs the warning)
                feature.SetShape(rewritten);
                feature.Store();
            }
        });
    }

    public IEnumerable<(string, double, double)> ReadKeyedXYRows(string fcPath, string keyField)
    {
        var (gdbPath, name) = AgsDependencyResolver.SplitGdbPath(fcPath);
        var result = new List<(string, double, double)>();
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        using var fc = gdb.OpenDataset<FeatureClass>(name);
        // The cursor fetches only the key field and the shape.
        using var cursor = fc.Search(new QueryFilter { SubFields = keyField + ",SHAPE" }, false);
        while (cursor.MoveNext())
        {
            using var f = (Feature)cursor.Current;
            if (f.GetShape() is not MapPoint pt) continue;
            // A null key is recorded as an empty string.
            var key = (f[keyField])?.ToString() ?? "";
            result.Add((key, pt.X, pt.Y));
        }
        return result;
    }

    public IEnumerable<(double, double)> ReadAllRowXY(string fcPath)
    {
        var (gdbPath, name) = AgsDependencyResolver.SplitGdbPath(fcPath);
        var result = new List<(double, double)>();
        using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
        using var fc = gdb.OpenDataset<FeatureClass>(name);
        using var cursor = fc.Search(new QueryFilter { SubFields = "SHAPE" }, false);
        while (cursor.MoveNext())
        {
            using var f = (Feature)cursor.Current;
            if (f.GetShape() is not MapPoint pt) continue;
            result.Add((pt.X, pt.Y));
        }
        return result;
    }
}
