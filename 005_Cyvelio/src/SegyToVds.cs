/*
 * Reads SEG-Y headers to answer small questions about one input: its sample interval, whether it
 * has a minimal size, a first-trace header value and its byte order. It also hands a single input
 * to the SEG-Y to VDS converter. Every method first resolves the path or URL and connection
 * through CloudUtils. All but IsLittleEndian then call IsLittleEndian, so each SegyLoader they
 * open reads with the detected byte order. Each call opens and disposes its own loaders, and no
 * state is kept between calls.
 */
using static Cyvelio.Segy;
using SegyInterop;
using System;
using System.Linq;

namespace Cyvelio
{

    public static class SegyToVds
    {
        public static float GetSampleInterval(string inputUrlOrFile, string connectionString)
        {
            var (fileUrl, connection) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);

            bool _little_endian = IsLittleEndian(inputUrlOrFile, connectionString);

            using var loader = new SegyLoader(fileUrl, connection, _little_endian);
            var binaryHeader = loader.ReadBinaryHeader();
            // The binary header buffer starts after the 3200-byte textual header, so subtracting
            // 3200 turns the field's file byte location into an offset inside that buffer.
            int sampleIntervalMicroseconds = loader.ReadFieldFromHeader(
                binaryHeader,
                BinaryHeaderFields.SampleInterval.ByteLocation - 3200,
                (int)BinaryHeaderFields.SampleInterval.FieldWidth
            );
            // Converts microseconds to milliseconds: a stored 4000 gives 4.0.
            float sampleIntervalMs = (float)(sampleIntervalMicroseconds / 1000.0);
            return sampleIntervalMs;
        }

        public static bool ValidateSegy(string inputUrlOrFile, string connectionString)
        {
            var (fileUrl, connection) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);


            bool _little_endian = IsLittleEndian(inputUrlOrFile, connectionString);

            using var loader = new SegyLoader(fileUrl, connection, _little_endian);
            var size = loader.Size();
            // The textual and binary headers take 3600 bytes together, so a file counts as valid
            // only if it has at least one byte past them; a file of exactly 3600 bytes fails.
            var isValid = size > 3600;
            return isValid;
        }

        public static int GetTraceHeaderValue(string inputUrlOrFile, string connectionString, HeaderField field)
        {
            var (fileUrl, connection) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);
            bool _little_endian = IsLittleEndian(inputUrlOrFile, connectionString);

            using var loader = new SegyLoader(fileUrl, connection, _little_endian);
            var traceHeader = loader.GetTraceHeader(0);
            // Trace header locations are used unchanged, unlike the binary header offset above,
            // and the value comes from trace 0 only.
            int fieldValue = loader.ReadFieldFromHeader(
                traceHeader,
                field.ByteLocation,
                (int)field.FieldWidth
            );
            return fieldValue;
        }

        public static bool IsLittleEndian(string inputUrlOrFile, string connectionString)
        {
            var (fileUrl, connection) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, connectionString);

            // The loader is opened as big-endian so the format code is read with no byte swap,
            // which is what the test below relies on.
            using var loader = new SegyLoader(fileUrl, connection, false);
            var binaryHeader = loader.ReadBinaryHeader();
            int value = loader.ReadFieldFromHeader(
              binaryHeader,
              BinaryHeaderFields.DataSampleFormatCode.ByteLocation -  3200,
              (int)BinaryHeaderFields.DataSampleFormatCode.FieldWidth
            );

            // Valid format codes are small, so a code stored little-endian reads far too large
            // here. For a two-byte field, code 5 stored as 05 00 reads as 1280 and returns true,
            // while big-endian 00 05 reads as 5.
            return value > 16;
        }

        [System.CLSCompliant(false)]
        public static RunningResult Run(SegyToVdsRunOptions options)
        {
            // A null, empty or multi-file input list returns a failed result rather than throwing.
            if (options.InputFiles == null || options.InputFiles.Length != 1)
            {
                return new RunningResult() { isSuccess = false, errorOrResult = "Only one input allowed" };
            }

            var inputUrlOrFile = options.InputFiles.First();
            var (inputUrl, inputConnection) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrlOrFile, options.InputConnection);
            // Byte order is tested with the input connection, while the output below uses the
            // separate ConnectionString.
            bool _little_endian = IsLittleEndian(inputUrlOrFile, options.InputConnection);

            var (outputFile, connection) = CloudUtils.BuildVdsUrlAndConnectionString(options.Output, options.ConnectionString);
            var _result = SegyInterop.Utils.ConvertSegyToVds(
                [
                inputUrl
                ],
                        outputFile,
                options.Is2D,
                options.HeaderFields,
                connection,
                options.LodLevels,
                options.CompressionMethod,
                0,
                options.IgnoreWarnings,
                options.Scale,
                options.DelayRecTimeScale,
                options.Prestack,
                options.PrimaryKey,
                options.SampleUnit,
                inputConnection,
                _little_endian,
                options.Is2DIndexAxis,
                options.CrsWkt,
                options.ConvertFromSecsOfArc);
            return _result;
        }
    }
}
