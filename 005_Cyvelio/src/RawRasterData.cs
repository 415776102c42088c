/*
 * Describes a raster exported as raw data: a pixel type given as one of the RawRasterDataPixelType
 * names, an optional no-data value, the data as a string, and band count and dimensions.
 */
using System;
using System.Text.Json.Serialization;

namespace Cyvelio
{
    /// <summary>
    /// These names are plain strings and not an enum, so a value set on pixeltype is not checked
    /// against this list.
    /// </summary>
    public static class RawRasterDataPixelType
    {
        public static readonly string Float = "Float";
        public static readonly string Double = "Double";
        public static readonly string Int = "Int";
        public static readonly string UInt = "UInt";
        public static readonly string Short = "Short";
        public static readonly string UShort = "UShort";
        public static readonly string Byte = "Byte"; // Signed 8-bit
        public static readonly string UByte = "UByte"; // Unsigned 8-bit
    }

    public class RawRasterData
    {
        /// <summary>
        /// Reads and writes the public field format_, which starts as "raw".
        /// </summary>
        public string format
        {
            get { return format_; }
            set { format_ = value; }
        }

        public string format_ = "raw";

        public string pixeltype { get; set; }

        public double? noDataValue { get; set; }

        public string data { get; set; }

        public int numberOfBands { get; set; }

        public int width { get; set; }

        public int height { get; set; }

        public int depth { get; set; }

        public bool dataFound { get; set; }

        public string what { get; set; }
    }
}
