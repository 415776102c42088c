/*
 * Writes trace header records as delimited text. The visible columns select TraceHeader properties
 * by name through a reflection cache, each value is formatted culture-invariantly, and every line
 * ends in CRLF. Write emits a normalized header line and then the rows; WriteRowsOnly emits only
 * comma-separated rows for output that already has a header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    public static class TraceHeaderTableFormatter
    {
        public static void WriteCsv(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns)
            => Write(writer, rows, allColumns, separator: ',');

        public static void WriteTsv(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns)
            => Write(writer, rows, allColumns, separator: '\t');

        /// <summary>
        /// Properties are resolved before anything is written, so an unknown Field throws
        /// ArgumentException with the writer untouched. Columns whose View is false are skipped in
        /// both the header and the rows, which keeps the two aligned.
        /// </summary>
        internal static void Write(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns, char separator)
        {
            var visibleColumns = allColumns.Where(c => c.View).ToList();
            var props = visibleColumns.Select(c => TraceHeaderProperties.Get(c.Field)).ToList();

            writer.Write(string.Join(separator, visibleColumns.Select(c => NormalizeHeader(c.FormattedField))));
            writer.Write("\r\n");

            foreach (var row in rows)
            {
                for (int i = 0; i < props.Count; i++)
                {
                    if (i > 0) writer.Write(separator);
                    var v = props[i].GetValue(row);
                    writer.Write(FormatValue(v));
                }
                writer.Write("\r\n");
            }
        }

        /// <summary>
        /// Null becomes an empty cell. Doubles and floats use the round-trip "R" format so they
        /// read back exactly, and other formattable values use the invariant culture, so 1.5 is
        /// written as "1.5", never "1,5".
        /// </summary>
        internal static string FormatValue(object? value)
        {
            return value switch
            {
                null => "",
                double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                float f => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => value.ToString() ?? "",
            };
        }

        /// <summary>
        /// Uses the same column selection as Write, but always separates with a comma and writes no
        /// header line.
        /// </summary>
        public static void WriteRowsOnly(TextWriter writer, IEnumerable<TraceHeader> rows, IReadOnlyList<TraceHeaderColumn> allColumns)
        {
            var visibleColumns = allColumns.Where(c => c.View).ToList();
            var props = visibleColumns.Select(c => TraceHeaderProperties.Get(c.Field)).ToList();

            foreach (var row in rows)
            {
                for (int i = 0; i < props.Count; i++)
                {
                    if (i > 0) writer.Write(',');
                    var v = props[i].GetValue(row);
                    writer.Write(FormatValue(v));
                }
                writer.Write("\r\n");
            }
        }
        /// <summary>
        /// For example, "Inline Number" becomes "inline_number".
        /// </summary>
        internal static string NormalizeHeader(string formattedField)
            => formattedField.Replace(' ', '_').ToLowerInvariant();
    }

    /// <summary>
    /// Caches TraceHeader's public properties by exact, case-sensitive name; the cache is built
    /// once, when the class is first used.
    /// </summary>
    internal static class TraceHeaderProperties
    {
        private static readonly Dictionary<string, PropertyInfo> _cache = BuildCache();

        private static Dictionary<string, PropertyInfo> BuildCache()
        {
            var d = new Dictionary<string, PropertyInfo>();
            foreach (var p in typeof(TraceHeader).GetProperties())
                d[p.Name] = p;
            return d;
        }

        public static PropertyInfo Get(string field)
        {
            if (!_cache.TryGetValue(field, out var pi))
                throw new ArgumentException($"TraceHeader has no property named '{field}'", nameof(field));
            return pi;
        }
    }
}
