/*
 * Guesses the byte order of a VDS object by opening a loader with its little-endian flag false and
 * reading the data sample format code from the binary header; a code above 16 is taken as a
 * misread, so the object is reported little-endian.
 */
using Cyvelio.SeismicDataAccessor;
using Cyvelio.GroundModel.Core.Services;
using Microsoft.Extensions.Logging;

namespace Cyvelio
{
    public static class SegyUtils
    {
        public static bool IsLittleEndian(string inputUrl, string inputConnection)
        {
            var (vdsUrl, connectionString) = CloudUtils.BuildVdsUrlAndConnectionString(inputUrl, inputConnection);

            using (var loader = new SegyInterop.SegyLoader(vdsUrl, connectionString, false))
            {
                var br = loader.ReadBinaryHeader();
                // Subtracting 3200 turns the file position 3225 into offset 25 within the 400-byte
                // binary header.
                int format = loader.ReadFieldFromHeader(br, (Segy.BinaryHeaderFields.DataSampleFormatCode.ByteLocation - 3200), (int)Segy.BinaryHeaderFields.DataSampleFormatCode.FieldWidth);

                if (format > 16)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
