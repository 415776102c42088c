namespace Cyvelio.GroundModel.Core.CsvScanner
{
    // Builds a display alias from a header name and an optional unit.
    public static class AliasGenerator
    {
        /// <summary>
        /// Underscores become spaces: "water_depth" with unit " m " gives "water depth (m)". A null
        /// or blank unit returns the name alone.
        /// </summary>
        public static string MakeAlias(string headerName, string unitValue)
        {
            string cleanName = (headerName ?? string.Empty).Replace('_', ' ').Trim();
            // Defensive-Trim the unit
            string cleanUnit = unitValue?.Trim() ?? string.Empty;
            if (cleanUnit.Length == 0)
            {
                return cleanName;
            }
            return $"{cleanName} ({cleanUnit})";
        }
    }
}
