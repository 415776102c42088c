using System;

namespace Cyvelio.SeismicDataAccessor
{
    public static class SeismicDataAccessorExtensions
    {
        /// <summary>
        /// Reads a header field as a float: with ieee, a 4-byte IEEE single in the file's byte order
        /// (coordinates written as floats); otherwise as the accessor's ReadFloatFieldFromHeader does.
        /// </summary>
        public static double ReadFloatFieldFromHeader(this ISeismicDataAccessor accessor, byte[] header, int position, int width, bool ieee)
        {
            if (ieee && width == 4)
                return BitConverter.Int32BitsToSingle(accessor.ReadFieldFromHeader(header, position, 4));
            return accessor.ReadFloatFieldFromHeader(header, position, width, isIBMFloat: false);
        }
    }
}
