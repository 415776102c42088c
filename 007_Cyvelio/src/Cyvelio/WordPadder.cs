/*
 * Right-pads a word with spaces to a minimum width; longer words pass unchanged.
 */
namespace Cyvelio;

public class WordPadder
{
    public static string PadWord(string word, int width)
    {
        if (word.Length >= width) return word;
        var pad = width - word.Length;
        var pads = new string(' ', pad);
        return word + pads;
    }
}
