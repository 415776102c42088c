/*
 * Checks and repairs file geodatabase table names. A valid name starts with an ASCII letter, holds
 * only ASCII letters, digits and underscores, and has at most MaxLength characters.
 */
using System;
using System.Text.RegularExpressions;

namespace Cyvelio
{
    public class FileGDBTableNameValidator
    {
        public static int MaxLength = 160;

        private const string Pattern = @"^[a-zA-Z][a-zA-Z0-9_]*$";

        public bool IsValidTableName(string tableName)
        {
            if (!Regex.IsMatch(tableName, Pattern))
            {
                return false;
            }
            return tableName.Length > 0 && tableName.Length <= FileGDBTableNameValidator.MaxLength;
        }

        public static bool IsValidTableNameChar(char c)
        {
            if (c == '_') return true;
            if (char.IsLetterOrDigit(c)) return true;
            return false;
        }

        public static string ValidateTableName(string tableName)
        {
            // Null or empty input gives an empty string, not a usable name.
            if (String.IsNullOrEmpty(tableName)) return string.Empty;
            if (tableName.Length > FileGDBTableNameValidator.MaxLength)
            {
                tableName = tableName.Substring(0, FileGDBTableNameValidator.MaxLength);
            }
            // \W matches any non-word character, so spaces, hyphens and dots each become an
            // underscore.
            var ret = Regex.Replace(tableName, @"\W", "_");
            // Example: "3d-map" becomes "3d_map" and then "T3d_map".
            if (!char.IsLetter(ret[0])) ret = "T" + ret; // first character must be a letter
            return ret;
        }
    }
}
