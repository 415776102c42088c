using System;
using System.IO;
using SegyInterop;

namespace Cyvelio.SeismicDataAccessor
{
    /// <summary>
    /// Opens a seismic file for the scanner: a VDS volume through the VdsAdapter, anything else as
    /// SEG-Y through the loader helper, in the byte order the file's format code shows.
    /// </summary>
    public static class SeismicAccessorFactory
    {
        public static ISeismicDataAccessor Create(string filename, string connectionString)
        {
            // A URL's query (a SAS token, say) is not part of the name.
            if (string.Equals(Path.GetExtension(filename.Split('?')[0]), ".vds", StringComparison.OrdinalIgnoreCase))
            {
                return new VdsAdapter(filename, connectionString);
            }

            var (fileUrl, connection) = CloudUtils.BuildVdsUrlAndConnectionString(filename, connectionString);
            bool littleEndian = SegyUtils.IsLittleEndian(filename, connectionString);
            return new SEGYLoaderHelper(new SegyLoader(fileUrl, connection, littleEndian));
        }
    }
}
