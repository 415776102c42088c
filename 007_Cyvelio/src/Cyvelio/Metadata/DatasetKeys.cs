/*
 * Builds a DatasetKey from an output path: the parent folder name and the file name joined by "|"
 * when both exist, otherwise the whole path unchanged.
 */
using System.IO;

namespace Cyvelio.Metadata
{
    public static class DatasetKeys
    {
        public static DatasetKey FromOutputPath(string outputPath)
        {
            var directory = Path.GetDirectoryName(outputPath);
            var fileName = Path.GetFileName(outputPath);

            if (!string.IsNullOrEmpty(directory) && !string.IsNullOrEmpty(fileName))
            {
                var parentName = Path.GetFileName(directory.TrimEnd('\\', '/'));
                if (!string.IsNullOrEmpty(parentName))
                {
                    // Example: C:\out\run1\model.tif gives the key text run1|model.tif.
                    return new DatasetKey(parentName + "|" + fileName);
                }
            }

            return new DatasetKey(outputPath);
        }
    }
}
