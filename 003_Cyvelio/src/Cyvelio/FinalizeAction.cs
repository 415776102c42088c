/*
 * Finalize choices with explicit codes; BuildDefault shares BuildFull's value, 3004.
 */
namespace Cyvelio
{
    public enum FinalizeAction
    {
        Delete = 3001,
        Keep = 3002,
        BuildIncremental = 3003,
        BuildFull = 3004,
        BuildNoHistogram = 3005,
        BuildDefault = BuildFull
    }
}
