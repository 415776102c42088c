/*
 * Converts seismic inline and crossline numbers to zero-based indices and back on a regular grid,
 * using the minimum and step of each axis. Counts come from the index of the maximum.
 */
namespace Cyvelio.OpenCVUtilities
{
    public class Seismic3DGrid
    {

        int inline_min;
        int inline_max;
        int inline_step;
        int crossline_min;
        int crossline_max;
        int crossline_step;

        public Seismic3DGrid(
            int inline_min_,
            int inline_max_,
            int inline_step_,
            int crossline_min_,
            int crossline_max_,
            int crossline_step_)
        {
            inline_min = inline_min_;
            inline_max = inline_max_;
            inline_step = inline_step_;
            crossline_min = crossline_min_;
            crossline_max = crossline_max_;
            crossline_step = crossline_step_;
        }

        public int NumberOfInlines()
        {
            // Example: min 100, max 200, step 10 gives (200-100)/10 + 1 = 11 inlines.
            return InlineToIndex(inline_max) + 1;
        }

        public int NumberOfCrosslines()
        {
            return CrosslineToIndex(crossline_max) + 1;
        }

        public int IndexToInline(int index)
        {
            return inline_min + index * inline_step;
        }

        public int IndexToCrossline(int index)
        {
            return crossline_min + index * crossline_step;

        }

        public int InlineToIndex(int inline)
        {
            // Integer division truncates, so an inline between grid lines above the minimum maps
            // to the index below it. A zero step throws DivideByZeroException.
            return (inline - inline_min) / inline_step;
        }

        public int CrosslineToIndex(int crossline)
        {
            return (crossline - crossline_min) / crossline_step;
        }
    }

}
