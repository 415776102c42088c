namespace Cyvelio.SegySDK.SegyIO;

/// <summary>
/// Defines the four types of data that can be represented within the values inside binary header.
/// </summary>
public enum HeaderDataFormat
{
    /// <summary>
    /// Integer type.
    /// </summary>
    Integer,
    /// <summary>
    /// Unsigned Integer type.
    /// </summary>
    UnsignedInt,
    /// <summary>
    /// IBM floating point.
    /// </summary>
    FloatIBM,
    /// <summary>
    /// IEEE floating point.
    /// </summary>
    FloatIEEE
}
/// <summary>
/// Defines the data format for sample traces.
/// </summary>
public enum SampleFormat
{
    /// <summary>
    /// Unknown Format.
    /// </summary>
    Unknown = 0,
    /// <summary>
    ///  32-bit IBM floating point.
    /// </summary>
    IBMFloat4 = 1,
    /// <summary>
    /// 32-bit INT.
    /// </summary>
    INT4 = 2,
    /// <summary>
    /// 16-bit INT.
    /// </summary>
    INT2 = 3,
    /// <summary>
    /// 32-bit fixed-point with gain.
    /// </summary>
    FixedPointWithGain4 = 4,
    /// <summary>
    /// 32-bit IEEE floating point.
    /// </summary>
    IeeeFloat4 = 5,
    /// <summary>
    /// 8-bit INT.
    /// </summary>
    INT1 = 8,
    /// <summary>
    /// 64-bit IEEE floating point.
    /// </summary>
    IeeeFloat8 = 6,
    /// <summary>
    /// 24-bit INT.
    /// </summary>
    INT3 = 7,
    /// <summary>
    /// 32-bit UINT.
    /// </summary>
    UINT4 = 10,
    /// <summary>
    /// 16-bit UINT.
    /// </summary>
    UINT2 = 11,
    /// <summary>
    /// 24-bit UINT.
    /// </summary>
    UINT3 = 15,
    /// <summary>
    /// 8-bit UINT.
    /// </summary>
    UINT1 = 16,
}
/// <summary>
/// Defines type of encoding used for the given textual header.
/// </summary>
public enum TextEncoding
{
    /// <summary>
    /// ACII encoding. Essentially UTF8.
    /// </summary>
    ASCII = 0,
    /// <summary>
    /// EBCDIC encoding. Essentially IBM-037.
    /// </summary>
    EBCDIC = 1
}
