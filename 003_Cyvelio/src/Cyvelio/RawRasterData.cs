/*
 * Pixel-type names and the RawRasterData result that TransformRaster fills: base64
 * band-interleaved bytes plus width, height, band count, pixel-type name and no-data value.
 */
namespace Cyvelio
{
    public static class RawRasterDataPixelType
    {
        public static readonly string Float = "Float";
        public static readonly string Double = "Double";
        public static readonly string Int = "Int";
        public static readonly string UInt = "UInt";
        public static readonly string Short = "Short";
        public static readonly string UShort = "UShort";
        public static readonly string Byte = "Byte";
        public static readonly string UByte = "UByte";
    }

    public class RawRasterData
    {
        /// <summary>
        /// format starts as raw; TransformRaster leaves format, depth and what at their defaults.
        /// </summary>
        public string format_ = "raw";
        public string format
        {
            get { return format_; }
            set { format_ = value; }
        }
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
