namespace Cyvelio.GroundModel.Core.CsvScanner;

/// <summary>
/// One progress report of a scan phase. A total of 0 means the phase has no known length.
/// </summary>
public sealed record ScanProgress(string Phase, int Current, int Total)
{
    public bool IsDeterminate => Total > 0;
}
