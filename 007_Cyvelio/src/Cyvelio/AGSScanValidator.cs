/*
 * For each group in scan order, compares the field counts of the HEADING, UNIT and TYPE lines,
 * then checks every data row's field count against HEADING. For LOCA only, it also asks
 * AgsCoord.HasUsableXY whether each row has usable coordinates. A schema mismatch skips all later
 * checks for that group, including the LOCA coordinate check. One splitter serves every line, and
 * its SplitLine returns a new list on each call.
 */
namespace Cyvelio;

/// <summary>
/// Walks every group in an <see cref="IAGSScanner"/> and emits
/// <see cref="ScanFinding"/>s for column count mismatches, malformed data rows
/// and location rows without usable coordinates.
/// </summary>
public static class AGSScanValidator
{
    /// <summary>
    /// The result is empty when there are no groups or no problems. Findings are appended in group
    /// order and then in row order.
    /// </summary>
    public static List<ScanFinding> Validate(IAGSScanner scanner)
    {
        var findings = new List<ScanFinding>();
        var splitter = new AGSLineSplitter();
        var groupNames = scanner.GroupNames();

        foreach (var groupName in groupNames)
        {
            var rows = scanner.GroupRows(groupName, readData: true, createHeaderTypes: false);
            int headings = rows.Headers.Count;

            // SplitLine counts regex matches of quoted fields, so a unit or type line with no
            // quoted fields counts as zero fields.
            var unitParts = splitter.SplitLine(rows.UnitLine);
            var typeParts = splitter.SplitLine(rows.TypeLine);

            int headerCount  = headings;
            int unitCount    = unitParts.Count;
            int typeCount    = typeParts.Count;

            if (headerCount != unitCount || headerCount != typeCount)
            {
                findings.Add(new ScanFinding(
                    ScanSeverity.Error,
                    ScanFindingKind.SchemaColumnCountMismatch,
                    $"Group {groupName}: HEADING/UNIT/TYPE column counts do not match (HEADING={headerCount}, UNIT={unitCount}, TYPE={typeCount})",
                    groupName, 0, -1));
                // Skip per-row checks; they would all be wrong vs HEADING.
                continue;
            }

            for (int i = 0; i < rows.DataLines.Count; i++)
            {
                var line = rows.DataLines[i];
                var fields = splitter.SplitLine(line);
                if (fields.Count != headerCount)
                {
                    int lineNumber = rows.TableLineNumberOffset + 4 + i;
                    // More fields than HEADING gives an extra-fields warning, and fewer gives a
                    // missing-fields warning. Equal counts add nothing.
                    if (fields.Count > headerCount)
                    {
                        findings.Add(new ScanFinding(
                            ScanSeverity.Warning,
                            ScanFindingKind.DataRowExtraFields,
                            $"Group {groupName}: DATA row at line {lineNumber} has {fields.Count} fields, more than HEADING ({headerCount}) — extras will be dropped",
                            groupName, lineNumber, i));
                    }
                    else
                    {
                        findings.Add(new ScanFinding(
                            ScanSeverity.Warning,
                            ScanFindingKind.DataRowMissingFields,
                            $"Group {groupName}: DATA row at line {lineNumber} has {fields.Count} fields, fewer than HEADING ({headerCount}) — alignment cannot be verified",
                            groupName, lineNumber, i));
                    }
                }
            }

            // This runs after the count checks, so a short LOCA row can produce both a
            // missing-fields finding and a missing-coordinates finding.
            if (groupName == "LOCA")
            {
                // IndexOf returns -1 for an absent heading.
                int idIdx   = rows.Headers.IndexOf("LOCA_ID");
                int nateIdx = rows.Headers.IndexOf("LOCA_NATE");
                int natnIdx = rows.Headers.IndexOf("LOCA_NATN");
                int locxIdx = rows.Headers.IndexOf("LOCA_LOCX");
                int locyIdx = rows.Headers.IndexOf("LOCA_LOCY");

                for (int i = 0; i < rows.DataLines.Count; i++)
                {
                    var fields = splitter.SplitLine(rows.DataLines[i]);
                    // NE maps a -1 index, or an index beyond a short row, to "", so absent columns
                    // and truncated rows look blank. Example: a 3-field row with nateIdx 5 passes
                    // "" for LOCA_NATE.
                    string NE(int idx) => idx < 0 || idx >= fields.Count ? "" : fields[idx];
                    bool usable = AgsCoord.HasUsableXY(NE(nateIdx), NE(natnIdx), NE(locxIdx), NE(locyIdx));
                    if (!usable)
                    {
                        int lineNumber = rows.TableLineNumberOffset + 4 + i;
                        // The id is "" when LOCA_ID is absent or the row is too short to reach it.
                        string id = NE(idIdx);
                        findings.Add(new ScanFinding(
                            ScanSeverity.Warning,
                            ScanFindingKind.LocaMissingCoordinates,
                            $"LOCA row for LOCA_ID={id} at line {lineNumber} has no usable coordinates (LOCA_NATE/NATN and LOCA_LOCX/LOCY all blank/non-numeric).",
                            groupName, lineNumber, i));
                    }
                }
            }
        }

        return findings;
    }
}
