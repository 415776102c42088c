/*
 * Searches candidate trace-header byte positions for a 2D SEG-Y line's ensemble number and X/Y
 * coordinates. Analyze tries every ensemble, X and Y combination in list order and runs a SEG-Y
 * scan for each. It returns the first combination whose ensemble numbering forms one gap-free
 * segment and whose coordinates are non-zero. While scanning it keeps per-field pass flags and
 * sets of positions that passed, and these feed a diagnostic summary when no combination
 * qualifies. The constructor fixes the candidate lists and scan settings for all later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Cyvelio
{

    public class Seismic2DAnalyzer
    {
        private readonly bool _scaleEnabled;
        private readonly double _scale;
        private readonly string _primaryKey;
        private readonly List<int> _ensembleBytePositions;
        private readonly List<int> _xCoordinateBytePositions;
        private readonly List<int> _yCoordinateBytePositions;

        /// <summary>
        /// Omitted lists fall back to defaults, giving 3 × 2 × 2 = 12 combinations. The search
        /// stops at the first success, so the order of each list decides which positions win when
        /// several qualify.
        /// </summary>
        public Seismic2DAnalyzer(
            bool scaleEnabled = false,
            double scale = 1.0,
            string primaryKey = "inlinenumber",
            List<int> ensembleBytePositions = null,
            List<int> xCoordinateBytePositions = null,
            List<int> yCoordinateBytePositions = null)
        {
            _scaleEnabled = scaleEnabled;
            _scale = scale;
            _primaryKey = primaryKey;
            _ensembleBytePositions = ensembleBytePositions ?? new List<int> { 21, 1, 5 };
            _xCoordinateBytePositions = xCoordinateBytePositions ?? new List<int> { 181, 73 };
            _yCoordinateBytePositions = yCoordinateBytePositions ?? new List<int> { 185, 77 };
        }

        /// <summary>
        /// Analyzes a seismic (SEG-Y) file by trying different byte positions for the ensemble, X and Y fields.
        /// Each combination is scanned using SEG-Y utilities to verify if the values are valid.
        /// Valid values must satisfy:
        /// - Segment count == 1
        /// - Crossline range + 1 == trace count
        /// - X and Y values are non-zero
        /// </summary>
        /// <param name="url">URL or file path of the seismic file</param>
        /// <param name="connection">Optional cloud storage connection string</param>
        /// <returns>A tuple containing:
        /// - The valid ensemble, X and Y byte positions (or null if not found)
        /// - A detailed diagnostic message
        /// </returns>
        public (
          (
            int validEnsemblePos,
            int validXPos,
            int validYPos
          )? validPositions,
          string message
        ) Analyze(string url, string connection)
        {
            // Byte order is decided once here and reused by every scan in the loop.
            bool _little_endian = SegyUtils.IsLittleEndian(url, connection);
            string message = $"Analyzing SEG-Y headers from: {url}\n";

            // These flags start true and are cleared by any combination that fails a field, so a
            // field reports Passed in the summary only if it passed in every scan made.
            bool isEnsembleValid = true, isXValid = true, isYValid = true;

            HashSet<int> validEnsemblePositions = new HashSet<int>();
            HashSet<int> validXPositions = new HashSet<int>();
            HashSet<int> validYPositions = new HashSet<int>();

            // Collect all combination of byte position from input
            List<HeaderFieldData> headersToScan = new List<HeaderFieldData>();

            foreach (int ensemblePos in _ensembleBytePositions)
            {
                foreach (int xPos in _xCoordinateBytePositions)
                {
                    foreach (int yPos in _yCoordinateBytePositions)
                    {
                        // The list is reused across iterations, so it is cleared before each
                        // combination's three four-byte fields are added.
                        headersToScan.Clear();

                        headersToScan.Add(new HeaderFieldData("ensemblenumber", ensemblePos, 4, "Ensemble Number"));
                        headersToScan.Add(new HeaderFieldData("ensemblexcoordinate", xPos, 4, "X"));
                        headersToScan.Add(new HeaderFieldData("ensembleycoordinate", yPos, 4, "Y"));

                        var headers = headersToScan.Select(h => h.ToString()).ToArray();

                        // Scan the segy file with SEGY-Scan util program
                        var result = SegyInterop.Utils.ScanSegy(
                            [url],
                            headers,
                            true,
                            _scaleEnabled ? _scale : 0.0,
                            _primaryKey,
                            connection,
                            _little_endian
                        );

                        // A failed scan clears all three flags but adds no position to any valid
                        // set.
                        if (!result.isSuccess)
                        {
                            isEnsembleValid = false;
                            isXValid = false;
                            isYValid = false;
                        }
                        else
                        {
                            // Parse JSON output
                            var segyScanInfo = JsonSerializer.Deserialize<SegyScanInfo>(result.errorOrResult);

                            var segments = segyScanInfo?.segmentInfo;
                            bool isEnsembleValidLocal = false;

                            // Criteria 1: Only 1 Segment
                            if (segments != null && segments.Count == 1)
                            {
                                var traceCount = segyScanInfo.traceCount;
                                var endXlineNo = segments[0].binInfoStop.crosslineNumber;
                                var startXlineNo = segments[0].binInfoStart.crosslineNumber;

                                // Criteria 2: endXline no - startXline no + 1 = trace count
                                isEnsembleValidLocal = (Math.Abs((endXlineNo - startXlineNo)) + 1) == traceCount;
                            }

                            if (isEnsembleValidLocal)
                            {
                                validEnsemblePositions.Add(ensemblePos);
                            }
                            else
                            {
                                isEnsembleValid = false;
                            }

                            // With no segment there are no coordinates to test, so X and Y fail
                            // and the coordinate checks are skipped. With more than one segment,
                            // the first segment's coordinates are still checked.
                            if (segments == null || segments.Count == 0)
                            {
                                isXValid = false;
                                isYValid = false;
                                continue;
                            }

                            //evaluate the x and y coordinates
                            double xCoordStart = segments[0].binInfoStart.ensembleXCoordinate;
                            double xCoordStop = segments[0].binInfoStop.ensembleXCoordinate;

                            double yCoordStart = segments[0].binInfoStart.ensembleYCoordinate;
                            double yCoordStop = segments[0].binInfoStop.ensembleYCoordinate;

                            // Only the first and last bins of the first segment are checked. A
                            // value counts as non-zero when its magnitude is at least 0.0001, and
                            // both ends must pass.
                            var isXValidLocal = Math.Abs(xCoordStart) >= 0.0001f && Math.Abs(xCoordStop) >= 0.0001f;
                            var isYValidLocal = Math.Abs(yCoordStart) >= 0.0001f && Math.Abs(yCoordStop) >= 0.0001f;

                            if (isXValidLocal)
                            {
                                validXPositions.Add(xPos);
                            }
                            else
                            {
                                isXValid = false;
                            }

                            if (isYValidLocal)
                            {
                                validYPositions.Add(yPos);
                            }
                            else
                            {
                                isYValid = false;
                            }

                            // The first combination that passes all three checks ends the search
                            // at once, so later combinations are never scanned and the summary is
                            // not built.
                            if (isEnsembleValidLocal && isXValidLocal && isYValidLocal)
                            {
                                message += $"✅ Valid header byte positions found: ensemble={ensemblePos}, x={xPos}, y={yPos}\n";
                                return ((ensemblePos, xPos, yPos), message);
                            }
                        }
                    }
                }
            }

            message += "\n─────────────────────────────────\n";
            message += "Header Field Diagnostic Summary:\n";
            // Reaching here means no combination qualified; each line reports the cumulative flag
            // for that field.
            message += isEnsembleValid
              ? "• Ensemble Number Field: ✅ Passed\n"
              : "• Ensemble Number Field: ❌ Failed\n  - Reason: Segment count ≠ 1 or trace count ≠ ensemble count.\n";

            message += isXValid
              ? "• X Coordinate Field: ✅ Passed\n"
              : "• X Coordinate Field: ❌ Failed\n  - Reason: X coordinate values were zero or invalid.\n";

            message += isYValid
              ? "• Y Coordinate Field: ✅ Passed\n"
              : "• Y Coordinate Field: ❌ Failed\n  - Reason: Y coordinate values were zero or invalid.\n";

            message += "─────────────────────────────────\n";


            // List all valide positions
            if (validEnsemblePositions.Any())
            {
                message += $"✔ Valid Ensemble Byte Positions: {string.Join(", ", validEnsemblePositions.OrderBy(x => x))}\n";
            }
            if (validXPositions.Any())
            {
                message += $"✔ Valid X Byte Positions: {string.Join(", ", validXPositions.OrderBy(x => x))}\n";
            }
            if (validYPositions.Any())
            {
                message += $"✔ Valid Y Byte Positions: {string.Join(", ", validYPositions.OrderBy(x => x))}\n";
            }

            var invalidFields = new List<string>();
            if (!isEnsembleValid) invalidFields.Add("Ensemble Number");
            if (!isXValid) invalidFields.Add("X Coordinate");
            if (!isYValid) invalidFields.Add("Y Coordinate");

            if (invalidFields.Any())
            {
                message += "Recommendation:\n";
                message += $"  → Please verify the following field(s): {string.Join(", ", invalidFields)}.\n";
            }
            else
            {
                // Reached when no flag was cleared, for example when a candidate list is empty and
                // no scan runs.
                message += $"All fields passed individually, but no valid combination was found. Possible format inconsistency.\n";
            }

            // A null position tuple signals failure; callers read the reason from the message.
            return (null, message);
        }
    }

}
