#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cyvelio.GroundModel.Core.WellRegistration;

namespace Cyvelio.CsvScanner;

/// <summary>
/// Per-row driver for the Batch Register Wells flow. For each pre-scan row
/// (well-conflict and error rows are skipped), runs the same WellHeader + Linker register
/// pipeline that single-row registration runs, optionally assigns the log FC's
/// XY to match Well X/Y, and aggregates the outcome into a list of
/// <see cref="BatchRegisterRowResult"/> entries.
///
/// Pure orchestrator: no WinForms or Maps SDK dependencies. The
/// <see cref="RegisterDelegate"/> and <see cref="AssignXyDelegate"/> closures
/// are supplied by the caller, so other direct callers (e.g. tests) can drive
/// the flow with stubs.
/// </summary>
public sealed class BatchRegisterRunner
{
    private readonly RegisterDelegate _registerAsync;
    private readonly AssignXyDelegate _assignXyAsync;

    public BatchRegisterRunner(RegisterDelegate registerAsync, AssignXyDelegate assignXyAsync)
    {
        _registerAsync = registerAsync;
        _assignXyAsync = assignXyAsync;
    }

    public async Task<IReadOnlyList<BatchRegisterRowResult>> RunAsync(
        string wellsFcPath,
        IReadOnlyList<PrescanRow> rows,
        bool assignXy,
        IProgress<BatchRegisterProgress>? progress,
        CancellationToken ct)
    {
        var results = new List<BatchRegisterRowResult>(rows.Count);
        int done = 0;

        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new BatchRegisterProgress(done, rows.Count, row.FcName));

            // Conflict and error rows count as done and as successful skips, so they never reach
            // the register pipeline and never fail the batch.
            if (row.Outcome == PrescanOutcome.WellConflict || row.Outcome == PrescanOutcome.Error)
            {
                results.Add(new BatchRegisterRowResult(
                    row.FcName,
                    Success: true,
                    Skipped: true,
                    HeaderAction: null,
                    LinkerAction: null,
                    ErrorMessage: null,
                    Warnings: Array.Empty<string>()));
                done++;
                continue;
            }

            var warnings = new List<string>();
            try
            {
                // Missing well fields fall back to empty strings and 0 coordinates, and the log
                // file name is always passed empty, so the pipeline must tolerate these defaults.
                var r = await _registerAsync(
                    wellsFcPath,
                    row.WellId ?? "",
                    row.WellName ?? "",
                    row.X ?? 0,
                    row.Y ?? 0,
                    row.Z ?? 0,
                    row.FcName,
                    "",
                    ct).ConfigureAwait(false);

                // XY assignment runs only after a successful registration and uses the resolved
                // coordinates, not the pre-scan row's X/Y; a null delegate simply disables it.
                if (r.Success && assignXy && _assignXyAsync is not null)
                {
                    try
                    {
                        var assignWarnings = await _assignXyAsync(row.FcName, r.ResolvedX, r.ResolvedY, ct).ConfigureAwait(false);
                        foreach (var w in assignWarnings)
                            warnings.Add(w.Message);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A failed XY assignment becomes a warning only; the row keeps its
                        // registration success.
                        warnings.Add($"Assigning log X,Y failed: {ex.Message}");
                    }
                }

                results.Add(new BatchRegisterRowResult(
                    row.FcName,
                    Success: r.Success,
                    Skipped: false,
                    HeaderAction: r.Success ? r.HeaderAction : null,
                    LinkerAction: r.Success ? r.LinkerAction : null,
                    ErrorMessage: r.ErrorMessage,
                    Warnings: warnings));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                results.Add(new BatchRegisterRowResult(
                    row.FcName,
                    Success: false,
                    Skipped: false,
                    HeaderAction: null,
                    LinkerAction: null,
                    ErrorMessage: ex.Message,
                    Warnings: warnings));
            }

            // Both success and error rows reach this increment, so done always equals the number
            // of results after the loop.
            done++;
        }

        // Final report with an empty name marks completion, e.g. 5 of 5 rows.
        progress?.Report(new BatchRegisterProgress(done, rows.Count, ""));
        return results;
    }

    public delegate Task<WellsRegistrarResult> RegisterDelegate(
        string wellsFcPath,
        string wellId,
        string wellName,
        double x,
        double y,
        double z,
        string logFcName,
        string logFileName,
        CancellationToken ct);

    public delegate Task<IReadOnlyList<Cyvelio.GroundModel.Core.AGSAdjustZ.AdjustZWarning>> AssignXyDelegate(
        string fcName,
        double x,
        double y,
        CancellationToken ct);
}
