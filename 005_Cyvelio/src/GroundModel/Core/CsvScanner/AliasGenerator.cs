/*
 * Builds a display alias from a header name and an optional unit, so ("water_depth", " m ") gives
 * "water depth (m)" and a blank unit gives just the name.
 */
using System;

namespace Cyvelio.GroundModel.Core.CsvScanner
{
    public static class AliasGenerator
    {
        public static string MakeAlias(string headerName, string unitValue)
        {
            string name = (headerName ?? string.Empty).Replace('_', ' ').Trim();
            string unit = unitValue?.Trim() ?? string.Empty;
            if (unit.Length == 0) return name;
            return $"{name} ({unit})";
        }
    }
}
