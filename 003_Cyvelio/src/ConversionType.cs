/*
 * Names the two directions of conversion between time and depth, each with display text.
 */
using System.ComponentModel;

public enum ConversionType
{
    [Description("Time To Depth")]
    TimeToDepth,
    [Description("Depth To Time")]
    DepthToTime
}
