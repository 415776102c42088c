/*
 * Creates a file-geodatabase table for LAS section entries and fills it, all inside one
 * QueuedTask. WriteAsync builds the table name, creates the table with the CreateTable tool, adds
 * five text fields with one AddField run each, and only then opens the table and inserts every
 * entry through a single insert cursor. Each tool result passes through ThrowIfGPFailed, so a
 * failed step becomes an exception that WriteAsync turns into a failed ImportResult.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Cyvelio.GroundModel.Core.CsvScanner.Las;
using Cyvelio.GroundModel.Core.CsvScanner.Output;

namespace Cyvelio.CsvScanner;

/// <summary>
/// Writes per-section LAS metadata entries (~Version, ~Well, ~Curve, ~Other)
/// to a non-spatial file-GDB table named '{ParentFcName}_sections'.
///
/// Schema (5 fields + implicit OID):
///   Section     TEXT(30)   — ~Section name from LAS section header
///   Mnemonic    TEXT(30)   — item mnemonic
///   Unit        TEXT(30)   — unit string (may be empty)
///   Value       TEXT(254)  — value column
///   Description TEXT(254)  — description column
///
/// Returns a failed ImportResult rather than throwing when any step fails
/// (e.g. the table already exists).
/// </summary>
public sealed class LasSectionsTableWriter
{
    public Task<ImportResult> WriteAsync(
        IReadOnlyList<LasMetadataEntry> entries,
        string targetGdbPath,
        string parentFcName,
        CancellationToken ct = default)
    {
        // The Geodatabase handle, every tool call and the cursor all live inside this queued
        // lambda, and the awaits use ConfigureAwait(true) so they resume on the captured context
        // instead of a pool thread.
        return QueuedTask.Run(async () =>
        {
            try
            {
                // Checked once before any table work; after this, cancellation is seen only per
                // entry inside InsertEntriesAsync, because the geoprocessing calls are not given
                // the token.
                ct.ThrowIfCancellationRequested();

                // Empty input creates no table and reports success with an empty path, so callers
                // must not treat FeatureClassPath as always set.
                if (entries.Count == 0)
                    return new ImportResult(Success: true, FeatureClassPath: "", RowsInserted: 0, RowsSkipped: 0, ErrorMessage: null);

                // For example, a parent FC named BH01 gives the table BH01_sections, and the
                // returned path is the GDB path, a backslash, then BH01_sections.
                string tableName = parentFcName + "_sections";

                // The connection is disposed when the lambda returns, after schema creation and
                // inserts have both finished.
                using var gdb = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(targetGdbPath)));
                // The fields must exist before InsertEntriesAsync writes to them by name; if any
                // tool step throws, the inserts never run and the catch below reports ex.Message.
                await CreateTableSchemaAsync(gdb, tableName).ConfigureAwait(true);
                int insertCount = await InsertEntriesAsync(gdb, tableName, entries, ct).ConfigureAwait(true);

                return new ImportResult(Success: true, FeatureClassPath: targetGdbPath + "\\" + tableName,
                    RowsInserted: insertCount, RowsSkipped: 0, ErrorMessage: null);
            }
            catch (OperationCanceledException)
            {
                // A table created before cancellation is not removed here, yet the result still
                // reports zero rows and an empty path.
                return new ImportResult(Success: false, FeatureClassPath: "", RowsInserted: 0, RowsSkipped: 0,
                    ErrorMessage: "Sections write cancelled.");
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
        // Geoprocessing tools take file-system paths, so the connection's Uri is turned back into
        // a local path.
        string gdbPath = gdb.GetPath().LocalPath;
        var createResult = await Geoprocessing.ExecuteToolAsync("management.CreateTable",
            new[] { gdbPath, tableName }).ConfigureAwait(true);
        ThrowIfGPFailed(createResult, $"CreateTable(name='{tableName}')");

        await AddTextFieldAsync(gdb, tableName, "Section", 30).ConfigureAwait(true);
        await AddTextFieldAsync(gdb, tableName, "Mnemonic", 30).ConfigureAwait(true);
        await AddTextFieldAsync(gdb, tableName, "Unit", 30).ConfigureAwait(true);
        await AddTextFieldAsync(gdb, tableName, "Value", 254).ConfigureAwait(true);
        await AddTextFieldAsync(gdb, tableName, "Description", 254).ConfigureAwait(true);
    }

    private static async Task AddTextFieldAsync(Geodatabase gdb, string tableName, string fieldName, int length)
    {
        string gdbPath = gdb.GetPath().LocalPath;
        // The AddField arguments are the table path, the field name, type TEXT, empty precision
        // and scale slots, the length as text, and the field name again as the alias.
        var addFieldResult = await Geoprocessing.ExecuteToolAsync("management.AddField",
            new[] { gdbPath + "\\" + tableName, fieldName, "TEXT", "", "", length.ToString(), fieldName })
            .ConfigureAwait(true);
        ThrowIfGPFailed(addFieldResult, $"AddField(table='{tableName}', field='{fieldName}', length={length})");
    }

    /// <summary>
    /// A null result and a failed result both throw; the message text lists each tool message as
    /// its type in brackets followed by its text, joined by ' | ', or '(no messages)' when there
    /// are none.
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
    /// Runs synchronously on the queued thread and wraps the count in a completed task. One row
    /// buffer is reused and overwritten field by field for each entry, and Flush is called before
    /// the cursor, buffer and table are disposed.
    /// </summary>
    private static Task<int> InsertEntriesAsync(
        Geodatabase gdb,
        string tableName,
        IReadOnlyList<LasMetadataEntry> entries,
        CancellationToken ct)
    {
        using var table = gdb.OpenDataset<ArcGIS.Core.Data.Table>(tableName);
        using var rowBuffer = table.CreateRowBuffer();
        using var cursor = table.CreateInsertCursor();
        int count = 0;

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();
            rowBuffer["Section"] = entry.Section;
            rowBuffer["Mnemonic"] = entry.Mnemonic;
            rowBuffer["Unit"] = entry.Unit;
            rowBuffer["Value"] = entry.Value;
            rowBuffer["Description"] = entry.Description;
            cursor.Insert(rowBuffer);
            count++;
        }
        cursor.Flush();
        return Task.FromResult(count);
    }
}
