/*
 * Creates a key/value metadata table in a file geodatabase and fills it with preamble entries,
 * following the same steps as the sections writer: create the table, add the key and value text
 * fields, then insert all entries through one insert cursor. The table suffix, field names and
 * lengths all come from PreambleTableSchema, so the schema and the inserts use one definition.
 * Failures and cancellation return a failed ImportResult rather than an exception.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.GroundModel.Core.CsvScanner.Output;

namespace Cyvelio.CsvScanner;

/// <summary>
/// Writes preamble half-blocks (~PARA, ~INFO-DATA, ~SCALE) into a non-spatial
/// file-GDB table named '{ParentFcName}_Metadata'.
/// Schema: Key TEXT(64), Value TEXT(255).
///
/// Runs inside QueuedTask (ArcGIS geoprocessing constraint).
/// </summary>
public sealed class PreambleTableWriter
{
    /// <summary>
    /// The token has no default here, so every caller must pass one. It is checked once before the
    /// table work and then per entry during the insert; the tool calls do not receive it.
    /// </summary>
    public Task<ImportResult> WriteAsync(
        IReadOnlyList<PreambleEntry> entries,
        string targetGdbPath,
        string parentFcName,
        CancellationToken ct)
    {
        return QueuedTask.Run(async () =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                // Empty input returns success with an empty FeatureClassPath and creates no table.
                if (entries.Count == 0)
                    return new ImportResult(Success: true, FeatureClassPath: "", RowsInserted: 0, RowsSkipped: 0, ErrorMessage: null);

                // The table name is the parent FC name plus the schema suffix; the returned path
                // is that name appended to the GDB path with a backslash.
                string tableName = parentFcName + PreambleTableSchema.TableNameSuffix;

                using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(targetGdbPath)));
                // Both fields must be added before InsertEntriesAsync writes to them by name; a
                // failed tool call throws here, so no rows are written.
                await CreateTableSchemaAsync(gdb, tableName).ConfigureAwait(true);
                int insertCount = await InsertEntriesAsync(gdb, tableName, entries, ct).ConfigureAwait(true);

                return new ImportResult(Success: true, FeatureClassPath: targetGdbPath + "\\" + tableName,
                    RowsInserted: insertCount, RowsSkipped: 0, ErrorMessage: null);
            }
            catch (OperationCanceledException)
            {
                // A table created before cancellation stays in place, while the result reports
                // zero rows.
                return new ImportResult(Success: false, FeatureClassPath: "", RowsInserted: 0, RowsSkipped: 0,
                    ErrorMessage: "Preamble write cancelled.");
            }
            catch (Exception ex)
            {
                return new ImportResult(Success: false, FeatureClassPath: "", RowsInserted: 0, RowsSkipped: 0,
                    ErrorMessage: ex.Message);
            }
        });
    }

    private static async Task CreateTableSchemaAsync(Geodatabase gdb, string tableName)
    {
        string gdbPath = gdb.GetPath().LocalPath;
        var createResult = await Geoprocessing.ExecuteToolAsync("management.CreateTable",
            new[] { gdbPath, tableName }).ConfigureAwait(true);
        ThrowIfGPFailed(createResult, $"CreateTable(name='{tableName}')");

        await AddTextFieldAsync(gdb, tableName, PreambleTableSchema.KeyFieldName, PreambleTableSchema.KeyFieldLength).ConfigureAwait(true);
        await AddTextFieldAsync(gdb, tableName, PreambleTableSchema.ValueFieldName, PreambleTableSchema.ValueFieldLength).ConfigureAwait(true);
    }

    private static async Task AddTextFieldAsync(Geodatabase gdb, string tableName, string fieldName, int length)
    {
        string gdbPath = gdb.GetPath().LocalPath;
        // Each field is added by its own AddField run against the gdb\table path, with the length
        // passed as text and the field name reused as the alias.
        var addFieldResult = await Geoprocessing.ExecuteToolAsync("management.AddField",
            new[] { gdbPath + "\\" + tableName, fieldName, "TEXT", "", "", length.ToString(), fieldName })
            .ConfigureAwait(true);
        ThrowIfGPFailed(addFieldResult, $"AddField(table='{tableName}', field='{fieldName}', length={length})");
    }

    /// <summary>
    /// Throws for a null or failed tool result so that WriteAsync's catch can return the message,
    /// which lists each tool message as [type] text joined by ' | '.
    /// </summary>
    private static void ThrowIfGPFailed(IGPResult? result, string context)
    {
        if (result is null)
            throw new InvalidOperationException($"{context} returned no result.");
        if (!result.IsFailed) return;
        var msgs = result.Messages is null ? "(no messages)" : string.Join(" | ", System.Linq.Enumerable.Select(result.Messages, m => $"[{m.Type}] {m.Text}"));
        throw new InvalidOperationException($"{context} failed: {msgs}");
    }

    /// <summary>
    /// Synchronous despite returning a Task: one reused row buffer is given the Key and Value for
    /// each entry and then inserted, and Flush runs before the cursor, buffer and table are
    /// disposed.
    /// </summary>
    private static Task<int> InsertEntriesAsync(
        Geodatabase gdb,
        string tableName,
        IReadOnlyList<PreambleEntry> entries,
        CancellationToken ct)
    {
        using var table = gdb.OpenDataset<ArcGIS.Core.Data.Table>(tableName);
        using var rowBuffer = table.CreateRowBuffer();
        using var cursor = table.CreateInsertCursor();
        int count = 0;

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            rowBuffer[PreambleTableSchema.KeyFieldName] = entry.Key;
            rowBuffer[PreambleTableSchema.ValueFieldName] = entry.Value;
            cursor.Insert(rowBuffer);
            count++;
        }
        cursor.Flush();
        return Task.FromResult(count);
    }
}
