/*
 * Converts UnitDimension to and from the text stored in feature classes. Parsing trims and ignores
 * case, null or unknown text gives undefined, and undefined itself writes as "Unknown".
 */
using Cyvelio.Utils;

namespace Cyvelio.Utils;

public static class UnitDimensionExtensions
{
    public static string ToStringForFeatureClass(this UnitDimension unitDimension)
    {
        return unitDimension switch
        {
            UnitDimension.time => "Time",
            UnitDimension.depth => "Depth",
            _ => "Unknown"
        };
    }

    public static UnitDimension FromStringForFeatureClass(this string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "time" => UnitDimension.time,
            "depth" => UnitDimension.depth,
            _ => UnitDimension.undefined
        };
    }
}
