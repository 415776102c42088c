using System;
using System.Linq;
using System.Text;

namespace Cyvelio
{
    /// <summary>
    /// Carries the source location, connection and detected byte order; readers update Endian in
    /// place after probing the headers.
    /// </summary>
    public class SEGYFileInfo
    {
        public string Filename;                                 // filename (path) of SEGY file
        /// <summary>
        /// Not used for files on disk.
        /// </summary>
        public string ConnectionParameters;                     // only used for VDS storage (connection parameters for VDS sdk connection)
        public SEGYReader.CharacterEncoding Encoding;           // Text encoding from file header.
        public SEGYReader.Endian Endian;                        // Byte order of the file.
        
        public SEGYFileInfo(string filename, string connectionParameters, SEGYReader.CharacterEncoding encoding, SEGYReader.Endian endian)
        {
            Filename = filename;
            ConnectionParameters = connectionParameters;
            Encoding = encoding;
            Endian = endian;
        }

    }
}
