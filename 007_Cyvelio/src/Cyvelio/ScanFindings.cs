/*
 * Holds one scan result: its severity, kind, message and location.
 */
namespace Cyvelio
{
    /// <summary>
    /// Location is given both as a file line and as a row within the named group.
    /// </summary>
    public sealed record ScanFinding(
        ScanSeverity Severity,
        ScanFindingKind Kind,
        string Message,
        string GroupName,
        int FileLine,
        int RowIndexInGroup);
}
