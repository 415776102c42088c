/*
 * Static helpers that inspect a SEG-Y source and start its conversion to VDS. Each helper first
 * resolves the path or URL and its connection string through CloudUtils, then opens a
 * SegyInterop.SegyLoader. The byte order comes from IsLittleEndian, which opens the source
 * separately before the main open, so every helper except IsLittleEndian reads the source at least
 * twice.
 */
using System.Linq;
using static Segy;

namespace Cyvelio
{
    public static class SegyToVds
    {
        /// <summary>
        /// SEG-Y stores the sample interval in microseconds; dividing by 1000 gives milliseconds,
        /// e.g. 4000 becomes 4.0.
        /// </summary>
        public static float GetSampleInterval( string inputUrlOrFile, string connectionString )
        {
            (string urlOrFile, string conn) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);            
            var endianness = IsLittleEndian(inputUrlOrFile, connectionString);
            
            using (var file = new SegyInterop.SegyLoader(urlOrFile, conn, endianness))
            {
                byte[] header = file.ReadBinaryHeader();
                // Binary header field locations count the 3200-byte textual header, so subtracting
                // 3200 makes them relative to the binary header buffer.
                return (float)(file.ReadFieldFromHeader(header, BinaryHeaderFields.SampleInterval.ByteLocation - 3200, (int)BinaryHeaderFields.SampleInterval.FieldWidth) / 1000.0);
            }
        }

        public static bool ValidateSegy( string inputUrlOrFile, string connectionString)
        {
            (string urlOrFile, string conn) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);
            var isLittleEndian = IsLittleEndian(inputUrlOrFile, connectionString);
            using (var file = new SegyInterop.SegyLoader(urlOrFile, conn, isLittleEndian))
            {
                // More than 3600 bytes means the file extends past the 3200-byte textual header
                // and the 400-byte binary header.
                return file.Size() > 3600;
            }
        }

        public static int GetTraceHeaderValue( string inputUrlOrFile, string connectionString, HeaderField field)
        {
            (string urlOrFile, string conn) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);
            var isLittleEndian = IsLittleEndian(inputUrlOrFile, connectionString);
            using (var file = new SegyInterop.SegyLoader(urlOrFile, conn, isLittleEndian))
            {
                // Only the first trace (index 0) is read, and the field location is used as given,
                // relative to that trace header.
                byte[] tracehHeader = file.GetTraceHeader(0);
                return file.ReadFieldFromHeader(tracehHeader, field.ByteLocation, (int)field.FieldWidth);
            }
        }

        /// <summary>
        /// Reads the data sample format code as big-endian; valid codes are small, so a value above
        /// 16 means the bytes were swapped, e.g. code 1 stored little-endian in two bytes reads as
        /// 256.
        /// </summary>
        public static bool IsLittleEndian(string inputUrlOrFile, string connectionString  )
        {
            (string urlOrFile, string conn) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);
            using (var file = new SegyInterop.SegyLoader(urlOrFile, conn, false))
            {
                byte[] header = file.ReadBinaryHeader();

                if (file.ReadFieldFromHeader(header, BinaryHeaderFields.DataSampleFormatCode.ByteLocation - 3200, (int)BinaryHeaderFields.DataSampleFormatCode.FieldWidth) > 16)
                {
                    return true;
                }
                return false;
            }           
        }

        public static RunningResult Run(string[] inputFiles, string output, bool is2D = false, string[] headerFields = null,
            int lodLevels = 4, string compressionMethod = "none", bool ignoreWarnings = false, double scale = 0, double delayRecTimeScale = 1,
            bool prestack = false, string connectionString = "", string primaryKey = "inlinenumber", string sampleUnit = "ms", string inputConnection = "", bool is2DIndexAxis = false, string crsWkt = "", bool convertFromSecsOfArc = false)
        {
            // Exactly one input file is accepted; null or multiple inputs return a failed result
            // without opening anything.
            if (inputFiles == null || inputFiles.Length != 1)
            {
                return new RunningResult { isSuccess = false, errorOrResult = "Only one input allowed" };
            }

            (string inputUrl, string inputConn) = CloudUtils.BuildVdsUrlAndConnectionString(inputFiles.First(), inputConnection);
            var isLittleEndian = IsLittleEndian(inputFiles.First(), inputConnection);

            (string outputUrl, string conn) = CloudUtils.BuildVdsUrlAndConnectionString(output, connectionString);

            // Input and output are resolved with their own connection strings, and maxAbsError is
            // always passed as 0.
            return SegyInterop.Utils.ConvertSegyToVds(inputFiles: new string[] { inputUrl }, output: outputUrl, is2D: is2D,
                headerFields: headerFields, connectionString: conn, lodLevels: lodLevels, compressionMethod: compressionMethod, maxAbsError: 0,
                ignoreWarnings: ignoreWarnings, scale: scale, delayRecTimeScale: delayRecTimeScale,
                prestack: prestack, primaryKey: primaryKey, sampleUnit: sampleUnit, inputConnection: inputConn, isLittleEndian: isLittleEndian, is2DIndexAxis: is2DIndexAxis, crsWkt1: crsWkt, convertFromSecsOfArc: convertFromSecsOfArc);
        }
    }
}
