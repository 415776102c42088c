using Cyvelio.Utils;

namespace Cyvelio.Utils;

public static class ZUnitExtensions
{
    /// <summary>
    /// Undefined and any unlisted dimension both give a one-element list holding ZUnit.undefined,
    /// so callers never get an empty list.
    /// </summary>
    public static IEnumerable<ZUnit> GetUnitsForDomain(UnitDimension domain)
    {
        return domain switch
        {
            UnitDimension.time => new[] { ZUnit.ms, ZUnit.us, ZUnit.ns, ZUnit.ps },
            UnitDimension.depth => new[] { ZUnit.m, ZUnit.cm, ZUnit.mm, ZUnit.ft },
            UnitDimension.undefined => [ZUnit.undefined],

            _ => new[] { ZUnit.undefined }
        };
    }

    public static UnitDimension ToDomain(this ZUnit unit)
    {
        return unit switch
        {
            ZUnit.ms or ZUnit.us or ZUnit.ns or ZUnit.ps
                => UnitDimension.time,

            ZUnit.m or ZUnit.cm or ZUnit.mm or ZUnit.ft
                => UnitDimension.depth,

            _ => UnitDimension.undefined
        };
    }

    /// <summary>
    /// A unit value outside the named cases falls back to its enum name.
    /// </summary>
    public static string GetShortDisplay(this ZUnit unit) => unit switch
    {
        ZUnit.ms => "ms",
        ZUnit.us => "μs",
        ZUnit.ns => "ns",
        ZUnit.ps => "ps",
        ZUnit.m => "m",
        ZUnit.cm => "cm",
        ZUnit.mm => "mm",
        ZUnit.ft => "ft",
        ZUnit.undefined => "Undef",
        _ => unit.ToString()
    };

    /// <summary>
    /// True for the time units (ms, us, ns, ps).
    /// </summary>
    public static bool IsTimeDomain(this ZUnit unit) => unit.ToDomain() == UnitDimension.time;
}
