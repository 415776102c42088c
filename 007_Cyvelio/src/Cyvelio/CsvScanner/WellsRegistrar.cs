/*
 * Attaches a log to a well in a file geodatabase, keeping a one-to-many linker feature class named
 * after the Wells feature class plus "_Logs". RegisterAsync drives the steps in order, and each
 * helper runs as its own QueuedTask with its own geodatabase connection. It creates the linker and
 * its relationship if they are absent, then reads the well's header point and the log's current
 * owner. A header row is inserted only when none exists, and then the linker row is inserted at
 * the resolved coordinates. Every failure, cancellation included, comes back as a
 * WellsRegistrarResult with Success false instead of being thrown.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;

namespace Cyvelio.CsvScanner {

    /// <summary>
    /// Registers a log against a well. Each step runs on the MCT (fast, single-row
    /// DB work):
    ///
    ///   1. Ensure a 1:M linker table exists for the Wells FC — create it on
    ///      first use and wire up the Wells→Linker relationship class.
    ///   2. Look up whether (a) a Wells header row with this WellId already
    ///      exists, and (b) the selected log is already attached to a
    ///      DIFFERENT well.
    ///   3. Resolve x/y/z for the new linker row: reuse the existing header
    ///      row's coords when it exists, otherwise use the LAS-derived
    ///      well coords and insert a new header row.
    ///   4. Insert a linker row with WellId, LogName, FeatureClass, FileName
    ///      and SHAPE.
    /// </summary>
    public sealed class WellsRegistrar {

        public async Task<WellsRegistrarResult> RegisterAsync(
            string wellsFcPath,
            string wellId,
            string wellName,
            double lasWellX,
            double lasWellY,
            double lasWellZ,
            string logFcName,
            string logFileName,
            CancellationToken ct = default) {

            try {
                ct.ThrowIfCancellationRequested();

                var (wellsGdbPath, wellsFcName) = SplitPath(wellsFcPath);
                // For example, "C:\d\w.gdb\Wells" yields the linker "Wells_Logs" in the same
                // geodatabase. EnsureLinkerAsync, the lookup and the insert all depend on this
                // name.
                string linkerName = wellsFcName + "_Logs";

                // 1. Ensure the linker table + Wells↔Linker relationship.
                await EnsureLinkerAsync(wellsGdbPath, wellsFcName, linkerName, ct)
                    .ConfigureAwait(true);

                // 2. Look up existing header row (for x/y/z reuse) and any
                //    existing linker attachment for this log.
                var existing = await GetWellsHeaderRowAsync(wellsFcPath, wellId)
                    .ConfigureAwait(true);
                string? otherWell = await GetWellIdForLogAsync(
                    wellsGdbPath, linkerName, logFcName).ConfigureAwait(true);

                // A log already found in the linker decides the outcome before any write: the same
                // well means nothing is written, and a different well means refusal. The WellId
                // comparison is ordinal, so "W1" and "w1" count as different wells.
                if (otherWell is not null) {
                    // If the existing attachment IS the selected well the
                    // user probably just hit Register twice — reconcile: no-op
                    // but report success with the existing coords.
                    if (string.Equals(otherWell, wellId, StringComparison.Ordinal)) {
                        // Coordinates come from the header row when one exists and from the LAS
                        // values otherwise. Nothing is written on this path.
                        return new WellsRegistrarResult(
                            Success: true,
                            ErrorMessage: null,
                            ResolvedX: existing?.X ?? lasWellX,
                            ResolvedY: existing?.Y ?? lasWellY,
                            ResolvedZ: existing?.Z ?? lasWellZ,
                            HeaderAction: existing is null
                                ? WellHeaderRowAction.InsertedNew
                                : WellHeaderRowAction.UsedExisting,
                            LinkerAction: LinkerRowAction.AlreadyExisted);
                    }
                    // A refusal leaves the geodatabase untouched, and the zero coordinates here
                    // are not a location.
                    return new WellsRegistrarResult(
                        Success: false,
                        ErrorMessage: $"Log '{logFcName}' is already attached to well '{otherWell}'. " +
                                $"A log can be attached to only one well (wells → logs is one-to-many). " +
                                $"Remove the existing attachment in the '{linkerName}' linker before " +
                                $"registering this log to well '{wellId}'.",
                        ResolvedX: 0, ResolvedY: 0, ResolvedZ: 0,
                        HeaderAction: WellHeaderRowAction.UsedExisting,
                        LinkerAction: LinkerRowAction.AlreadyExisted);
                }

                // 3. Resolve coords + decide on the header action.
                double resolvedX, resolvedY, resolvedZ;
                WellHeaderRowAction headerAction;
                // Existing header coordinates win over the LAS values, so a second log on the same
                // well shares the first header's point even if its own LAS header differs.
                if (existing is { } ex) {
                    resolvedX = ex.X;
                    resolvedY = ex.Y;
                    resolvedZ = ex.Z;
                    headerAction = WellHeaderRowAction.UsedExisting;
                } else {
                    // Reached only when no header row matched wellId. The header and linker
                    // inserts are separate QueuedTask calls, so if the linker insert later throws,
                    // this new header row remains.
                    await InsertWellsHeaderAsync(
                        wellsFcPath, wellId, wellName,
                        lasWellX, lasWellY, lasWellZ).ConfigureAwait(true);
                    resolvedX = lasWellX;
                    resolvedY = lasWellY;
                    resolvedZ = lasWellZ;
                    headerAction = WellHeaderRowAction.InsertedNew;
                }

                // 4. Insert the linker row.
                await InsertLinkerRowAsync(
                    wellsGdbPath, linkerName,
                    wellId, logFcName, logFcName, logFileName,
                    resolvedX, resolvedY, resolvedZ).ConfigureAwait(true);

                return new WellsRegistrarResult(
                    Success: true, ErrorMessage: null,
                    ResolvedX: resolvedX, ResolvedY: resolvedY, ResolvedZ: resolvedZ,
                    HeaderAction: headerAction,
                    LinkerAction: LinkerRowAction.Inserted);
            }
            catch (OperationCanceledException) {
                // The action and coordinate fields are fixed values here, so only Success and
                // ErrorMessage describe the outcome.
                return new WellsRegistrarResult(
                    false, "Wells registration cancelled.", 0, 0, 0,
                    WellHeaderRowAction.UsedExisting, LinkerRowAction.Inserted);
            }
            catch (Exception ex) {
                // Any other exception, such as a missing feature class or field, becomes the error
                // message and nothing is rethrown.
                return new WellsRegistrarResult(
                    false, ex.Message, 0, 0, 0,
                    WellHeaderRowAction.UsedExisting, LinkerRowAction.Inserted);
            }
        }

        /// <summary>
        /// Splits the same way as WellsProximityRanker: slashes are normalized, the split is at the
        /// last backslash, and a path with none throws.
        /// </summary>
        private static (string, string) SplitPath(string fcPath) {
            var n = fcPath.Replace('/', '\\');
            int i = n.LastIndexOf('\\');
            if (i < 0) throw new ArgumentException("Invalid FC path: " + fcPath);
            return (n.Substring(0, i), n.Substring(i + 1));
        }

        // -------------------------------------------------------------------
        // Schema: ensure linker + relationship class
        // -------------------------------------------------------------------

        private static Task EnsureLinkerAsync(
            string gdbPath, string wellsFcName, string linkerName, CancellationToken ct) {
            return QueuedTask.Run(() => {
                ct.ThrowIfCancellationRequested();
                using var gdb = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(gdbPath)));

                // GetDefinition throws when the name is absent, and any exception here, not only
                // not-found, leads on to the create path.
                try {
                    using var existing = gdb.GetDefinition<FeatureClassDefinition>(linkerName);
                    if (existing is not null) return;
                }
                catch {
                    // Not found — fall through to create.
                }

                // The linker takes the Wells spatial reference, so linker points and header points
                // share coordinates without projection.
                using var wellsFcDef = gdb.GetDefinition<FeatureClassDefinition>(wellsFcName);
                var sr = wellsFcDef.GetSpatialReference();

                var builder = new SchemaBuilder(gdb);
                var logFields = new WellLogFeatureClassFields();
                // Fields and shape come from WellLogFeatureClassFields. InsertLinkerRowAsync
                // writes WellId, LogName, FeatureClass, FileName and SHAPE, so those fields must
                // be in that set.
                var linkerDesc = new FeatureClassDescription(
                    linkerName,
                    logFields.Fields,
                    logFields.GetShapeDescription(sr));
                builder.Create(linkerDesc);

                var wellsDesc = new FeatureClassDescription(wellsFcDef);
                // WellId is the key on both sides, giving one Wells row to many linker rows.
                // Composite ties each linker row's existence to its origin well.
                var rel = new RelationshipClassDescription(
                    wellsFcName + "_" + linkerName,
                    wellsDesc,
                    linkerDesc,
                    RelationshipCardinality.OneToMany,
                    "WellId",
                    "WellId") {
                    RelationshipType = RelationshipType.Composite,
                };
                builder.Create(rel);

                // Nothing is written until Build applies both queued creations, the table and then
                // the relationship class that refers to it.
                builder.Build();
            });
        }

        // -------------------------------------------------------------------
        // Lookup helpers
        // -------------------------------------------------------------------

        private static Task<string?> GetWellIdForLogAsync(
            string gdbPath, string linkerName, string logName) {
            return QueuedTask.Run<string?>(() => {
                using var gdb = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
                using var linker = gdb.OpenDataset<FeatureClass>(linkerName);
                // Single quotes in the name are doubled so the string literal stays intact.
                var filter = new QueryFilter {
                    WhereClause = "LogName = '" + EscapeSql(logName) + "'",
                };
                using var cursor = linker.Search(filter, useRecyclingCursor: true);
                // Only the first match is read, and no match returns null, meaning the log is not
                // attached to any well.
                if (!cursor.MoveNext()) return null;
                using var row = (Feature?)cursor.Current;
                return row?["WellId"]?.ToString();
            });
        }

        private static Task<(double X, double Y, double Z)?> GetWellsHeaderRowAsync(
            string wellsFcPath, string wellId) {
            return QueuedTask.Run<(double X, double Y, double Z)?>(() => {
                var (gdbPath, fcName) = SplitPath(wellsFcPath);
                using var gdb = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
                using var fc = gdb.OpenDataset<FeatureClass>(fcName);
                var filter = new QueryFilter {
                    WhereClause = "WellId = '" + EscapeSql(wellId) + "'",
                };
                using var cursor = fc.Search(filter, useRecyclingCursor: true);
                // Null is returned when no header row matches or when the matched shape is not a
                // point, and RegisterAsync treats both as a reason to insert a new header.
                if (!cursor.MoveNext()) return null;
                using var row = (Feature?)cursor.Current;
                if (row?.GetShape() is not MapPoint pt) return null;
                // X/Y/Z columns aren't strictly required on the Wells FC, so
                // derive from the shape — it already carries Z for Z-aware SRs.
                double z = pt.HasZ ? pt.Z : 0.0;
                return (pt.X, pt.Y, z);
            });
        }

        // -------------------------------------------------------------------
        // Writes
        // -------------------------------------------------------------------

        private static Task InsertWellsHeaderAsync(
            string wellsFcPath, string wellId, string wellName,
            double x, double y, double z) {
            return QueuedTask.Run(() => {
                var (gdbPath, fcName) = SplitPath(wellsFcPath);
                using var gdb = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
                using var fc = gdb.OpenDataset<FeatureClass>(fcName);
                var sr = fc.GetDefinition().GetSpatialReference();

                // The point is built in the feature class's own reference, so x, y and z are taken
                // as already being Wells coordinates and no projection happens.
                using var rb = fc.CreateRowBuffer();
                rb["WellId"] = wellId;
                rb["WellName"] = wellName;
                rb["SHAPE"] = MapPointBuilderEx.CreateMapPoint(x, y, z, sr);
                using var cursor = fc.CreateInsertCursor();
                cursor.Insert(rb);
                // Flush pushes the buffered insert to the geodatabase before the cursor is
                // disposed.
                cursor.Flush();
            });
        }

        private static Task InsertLinkerRowAsync(
            string gdbPath, string linkerName,
            string wellId, string logName, string featureClass, string fileName,
            double x, double y, double z) {
            return QueuedTask.Run(() => {
                using var gdb = new Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(gdbPath)));
                using var linker = gdb.OpenDataset<FeatureClass>(linkerName);
                var sr = linker.GetDefinition().GetSpatialReference();

                using var rb = linker.CreateRowBuffer();
                rb["WellId"] = wellId;
                rb["LogName"] = logName;
                rb["FeatureClass"] = featureClass;
                rb["FileName"] = fileName;
                // These are the same coordinates as the header row, placed in the linker's
                // reference, which EnsureLinkerAsync copied from Wells.
                rb["SHAPE"] = MapPointBuilderEx.CreateMapPoint(x, y, z, sr);

                using var cursor = linker.CreateInsertCursor();
                cursor.Insert(rb);
                cursor.Flush();
            });
        }

        /// <summary>
        /// Doubles each single quote for a SQL string literal, so A'B becomes A''B.
        /// </summary>
        private static string EscapeSql(string s) => s.Replace("'", "''");
    }
}
