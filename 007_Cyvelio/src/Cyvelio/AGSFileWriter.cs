using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Cyvelio
{
    /// <summary>
    /// Writes the groups of a scanner as one AGS file: per group its GROUP, HEADING, UNIT and TYPE
    /// lines and its DATA lines, with a blank line between groups and CR LF line ends.
    /// </summary>
    public class AGSFileWriter
    {
        public async Task WriteAsync(IAGSScanner scanner, string filename)
        {
            using StreamWriter writer = new StreamWriter(filename, false, new UTF8Encoding(false));
            writer.NewLine = "\r\n";
            bool first = true;
            foreach (string group in scanner.GroupNames())
            {
                AGSTableLines table = scanner.GroupRows(group, true, false);
                if (!first)
                {
                    await writer.WriteLineAsync();
                }
                first = false;
                // A merged table has no GROUP line of its own, so it is written from the name.
                await writer.WriteLineAsync("\"GROUP\",\"" + group + "\"");
                await writer.WriteLineAsync(table.HeadingLine);
                await writer.WriteLineAsync(table.UnitLine);
                await writer.WriteLineAsync(table.TypeLine);
                foreach (string line in table.DataLines)
                {
                    await writer.WriteLineAsync(line);
                }
            }
        }
    }
}
