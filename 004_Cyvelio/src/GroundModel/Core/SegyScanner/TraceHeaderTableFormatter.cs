using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    /// <summary>
    /// Serializes a collection of <see cref="TraceHeader"/> into a tabular text format.
    /// The column set is driven by the per-column <c>View</c> flag.
    ///
    /// Column headers are normalized (replace ' ' with '_', lowercase,
    /// e.g. "Acquisition Year" → "acquisition_year").
    /// </summary>
    public static class TraceHeaderTableFormatter
    {
        /// <summary>Comma-separated.</summary>
        public static void WriteCsv(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns)
            => Write(writer, rows, allColumns, ',');

        /// <summary>Tab-separated equivalent.</summary>
        public static void WriteTsv(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns)
            => Write(writer, rows, allColumns, '\t');

        /// <summary>
        /// Shared implementation. The separator is the only difference between CSV and TSV.
        /// Values are written as they are, without quoting.
        /// </summary>
        internal static void Write(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns, char separator)
        {
            // Only columns with View set are exported, in allColumns order, and header cells and
            // value cells follow this same list. Every Field must name a public TraceHeader
            // property, or the lookup throws ArgumentException before anything is written.
            var presentColumns = allColumns.Where(c => c.View).ToList();

            // Grab the typed properties in the same order as presentColumns.
            var fieldAccessors = presentColumns.Select(c => TraceHeaderProperties.Get(c.Field)).ToList();

            // Header row.
            writer.Write(string.Join(separator, presentColumns.Select(c => NormalizeHeader(c.FormattedField))));
            // Fixed line ending instead of the platform-dependent Environment.NewLine.
            writer.Write("\r\n");

            foreach (var traceHeader in rows)
            {
                for (var i = 0; i < fieldAccessors.Count; i++)
                {
                    // The separator goes only between cells, so there is no trailing separator.
                    // With no visible columns, each row is just "\r\n".
                    if (i > 0) writer.Write(separator);
                    var raw = fieldAccessors[i].GetValue(traceHeader);
                    writer.Write(FormatValue(raw));
                }
                writer.Write("\r\n");
            }
        }

        // Full-precision, culture-invariant numerics using "R" (round-trip) for floating point values.
        internal static string FormatValue(object? value)
        {
            // Invariant culture keeps the decimal mark a '.', so under comma-decimal locales
            // numbers cannot merge with the comma separator.
            return value switch
            {
                null => "",
                double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                IFormattable fmt => fmt.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? ""
            };
        }

        /// <summary>
        /// Rows-only variant (no header), comma-separated. Useful when the caller already knows the column
        /// mapping.
        /// </summary>
        public static void WriteRowsOnly(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns)
        {
            // Same column selection and lookup as Write, so these rows line up with a header that
            // Write produced for the same columns. The separator here is always a comma.
            var presentColumns = allColumns.Where(c => c.View).ToList();
            var fieldAccessors = presentColumns.Select(c => TraceHeaderProperties.Get(c.Field)).ToList();

            foreach (var traceHeader in rows)
            {
                for (var i = 0; i < fieldAccessors.Count; i++)
                {
                    if (i > 0) writer.Write(',');
                    var raw = fieldAccessors[i].GetValue(traceHeader);
                    writer.Write(FormatValue(raw));
                }
                writer.Write("\r\n");
            }
        }

        // Replace ' ' with '_' and lowercase so a header is a single token.
        internal static string NormalizeHeader(string formattedField)
        {
            // Only spaces are replaced. Every other character passes through and is only
            // lowercased.
            return formattedField.Replace(' ', '_').ToLowerInvariant();
        }
    }

    /// <summary>
    /// Per-process cache mapping TraceHeader column name → reflected property. Avoids repeated
    /// reflection work when exporting many traces.
    /// </summary>
    internal static class TraceHeaderProperties
    {
        /// <summary>
        /// Built once, the first time the class is used. Keys are the exact, case-sensitive
        /// property names, such as "AcquisitionYear", not their formatted forms.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> _cache = BuildCache();

        private static Dictionary<string, PropertyInfo> BuildCache()
        {
            var cache = new Dictionary<string, PropertyInfo>();
            foreach (var pi in typeof(TraceHeader).GetProperties())
            {
                cache[pi.Name] = pi;
            }
            return cache;
        }

        public static PropertyInfo Get(string field)
        {
            if (_cache.TryGetValue(field, out var pi)) return pi;
            // An unknown name throws here instead of producing an empty column.
            throw new ArgumentException($"TraceHeader has no property named '{field}'", nameof(field));
        }
    }
}
