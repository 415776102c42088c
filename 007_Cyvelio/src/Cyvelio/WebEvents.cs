namespace Cyvelio
{
    /// <summary>
    /// The viewer's events that the ribbon controls follow, by the name they use for them.
    /// </summary>
    internal static class WebEvents
    {
        /// <summary>The viewer reports its Z scale.</summary>
        public const BrowserObserverEvent ZSCALE = BrowserObserverEvent.RES_Z_SCALE;
    }
}
