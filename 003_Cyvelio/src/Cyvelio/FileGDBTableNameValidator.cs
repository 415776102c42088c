/*
 * Checks a table name: it must start with an ASCII letter, hold only letters, digits or
 * underscores, and have at most 160 characters.
 */
using System.Text.RegularExpressions;

namespace Cyvelio;
public class FileGDBTableNameValidator {

    private const int MaxLength = 160;
    private const string Pattern = @"^[a-zA-Z][a-zA-Z0-9_]*$";

    public bool IsValidTableName(string tableName) {
        // Regex.IsMatch throws on a null name rather than returning false.
        if (!Regex.IsMatch(tableName, Pattern)) {
            return false;
        }
        // The pattern already needs at least one character, so only the length cap can still
        // reject a matching name here.
        return tableName.Length > 0 && tableName.Length <= MaxLength;
    }
}
