/*
 * Feature item for interpreted horizons with no overrides.
 */
namespace Cyvelio
{
    internal class InterpretedHorizonsFeatureItem : FeatureItem
    {
        public InterpretedHorizonsFeatureItem(TOCViewModel model, WPFContentItem item) : base(model, item)
        {
        }
    }
}
