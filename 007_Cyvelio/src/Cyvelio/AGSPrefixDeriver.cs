using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Cyvelio
{
    /// <summary>
    /// Suggests the table name prefix of an import.
    /// </summary>
    public static class AGSPrefixDeriver
    {
        /// <summary>
        /// One file gives its name without extension; several give the start their names share,
        /// without trailing separators, or "Merged" when they share none.
        /// </summary>
        public static string Suggest(List<string> paths)
        {
            List<string> names = paths.Select(p => Path.GetFileNameWithoutExtension(p)).ToList();
            if (names.Count == 0)
            {
                return string.Empty;
            }
            string prefix = names[0];
            foreach (string name in names.Skip(1))
            {
                int n = 0;
                while (n < prefix.Length && n < name.Length && prefix[n] == name[n])
                {
                    n++;
                }
                prefix = prefix.Substring(0, n);
            }
            prefix = prefix.TrimEnd(' ', '_', '-', '.');
            return prefix.Length == 0 ? "Merged" : prefix;
        }
    }
}
