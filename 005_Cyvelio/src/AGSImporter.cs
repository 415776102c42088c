/*
 * Builds a geodatabase feature class path from an AGS file name and a group name. The constructor
 * only stores the AGS file path.
 */
using System.IO;

namespace Cyvelio
{
    public class AGSImporter
    {
        string ags_file = null;


        public AGSImporter(string agsfile)
        {
            this.ags_file = agsfile;
        }


        /// <summary>
        /// Example: gdb "C:\a.gdb", file "my-site.ags", group "LOCA" gives "C:\a.gdb\my_site_LOCA".
        /// Only the file name part is cleaned; the group name is appended as given.
        /// </summary>
        public static string ConstructFeatureClassPath(string gdb, string agsfile, string groupname)
        {
            var filename = Path.GetFileNameWithoutExtension(agsfile);
            filename = FileGDBTableNameValidator.ValidateTableName(filename);
            filename = filename + "_" + groupname;
            return Path.Join(gdb, filename);
        }
    }
}
