/*
 * Copy worker for the Adjust Z pipeline. CopyAsync runs CopyFeatures or CopyRows, chosen by
 * RelatedItemKind, and returns null on success or the tool's joined error text on failure.
 * EnsureRelationshipClassAsync creates a simple one-to-many relationship class in a file
 * geodatabase unless one with that name already exists. It returns null when done or an error
 * message, and any exception raised inside it, cancellation included, is turned into that string.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;          // SchemaBuilder, FeatureClassDescription, RelationshipClassDescription
using ArcGIS.Core.Data.Exceptions;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.GroundModel.Core.AGSAdjustZ;

namespace Cyvelio.UI.AdjustZ;

/// <summary>
/// Executes GP copy tools (CopyFeatures / CopyRows) for the Adjust Z pipeline.
/// </summary>
public sealed class GeoprocessingCopyWorker : ICopyWorker
{
    /// <summary>
    /// On failure the tool's messages are joined with "; ", so two errors "A" and "B" come back as
    /// "A; B".
    /// </summary>
    public async Task<string?> CopyAsync(
        string sourcePath,
        string destinationPath,
        RelatedItemKind kind,
        bool overwrite,
        CancellationToken ct)
    {
        // An unsupported kind throws instead of returning an error string.
        var toolPath = kind switch
        {
            RelatedItemKind.FeatureClass => "CopyFeatures_management",
            RelatedItemKind.Table        => "CopyRows_management",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unsupported RelatedItemKind")
        };

        var envs = Geoprocessing.MakeEnvironmentArray(overwriteoutput: overwrite);

        var gpResult = await Geoprocessing.ExecuteToolAsync(
            toolPath,
            Geoprocessing.MakeValueArray(sourcePath, destinationPath),
            envs,
            ct,
            flags: GPExecuteToolFlags.None);

        return gpResult.IsFailed
            ? string.Join("; ", gpResult.ErrorMessages.Select(m => m.Text))
            : null;
    }

    public Task<string?> EnsureRelationshipClassAsync(
        string targetGdbPath,
        string relationshipClassName,
        string originFcName,
        string destinationFcName,
        string originKeyField,
        string destinationKeyField,
        CancellationToken ct) =>
        QueuedTask.Run(() =>
        {
            try
            {
                // Cancellation raised here is caught by the outer catch and returned as a message,
                // not rethrown.
                ct.ThrowIfCancellationRequested();
                using var gdb = new ArcGIS.Core.Data.Geodatabase(
                    new FileGeodatabaseConnectionPath(new Uri(targetGdbPath)));

                // Relationship already exists → nothing to do.
                try
                {
                    using var existing = gdb.GetDefinition<RelationshipClassDefinition>(relationshipClassName);
                    if (existing != null) return (string?)null;
                }
                catch { /* not found → create below */ }

                // Both feature classes must already exist in the target geodatabase. If either is
                // missing, the exception's message is returned.
                using var originFc      = gdb.GetDefinition<FeatureClassDefinition>(originFcName);
                using var destinationFc = gdb.GetDefinition<FeatureClassDefinition>(destinationFcName);

                var builder  = new SchemaBuilder(gdb);
                var description = new RelationshipClassDescription(
                    relationshipClassName,
                    new FeatureClassDescription(originFc),
                    new FeatureClassDescription(destinationFc),
                    RelationshipCardinality.OneToMany,
                    originKeyField,
                    destinationKeyField)
                {
                    RelationshipType = RelationshipType.Simple
                };

                builder.Create(description);
                // A false result from Build is reported as text, in line with the method's
                // string-based failure contract.
                return builder.Build() ? (string?)null : "SchemaBuilder.Build() returned false";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        });
}
