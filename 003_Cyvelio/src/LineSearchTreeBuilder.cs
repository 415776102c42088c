/// <summary>
/// Builds a binary bounding-box tree over a PolyLineSearchTree's segment array by reordering that
/// array in place, so each node covers one contiguous, inclusive index range. Each range is split
/// in two by segment centre along one axis. Recursion stops when a range holds at most eleven
/// segments or the depth reaches fifteen levels, and the root is stored back on the tree.
/// </summary>
public class LineSearchTreeBuilder
{
    private int maxNumLevels;
    private int minNumChildElements;
    private PolyLineSearchTree lst;

    public LineSearchTreeBuilder(PolyLineSearchTree lst)
    {
        this.lst = lst;
    }
    public void buildLineSearchTree()
    {
        this.minNumChildElements = 10;
        this.maxNumLevels = 15;
        this.lst.root = buildNode(0, this.lst.lineSegments.Length - 1, 0);
    }

    private SearchTreeNode buildNode(int startIdx, int stopIdx, int level)
    {
        Box2D bounds = getBounds(startIdx, stopIdx);
        SearchTreeNode n = new SearchTreeNode();
        n.box = bounds;
        n.idxRange = (startIdx, stopIdx);
        // Splitting needs more than eleven segments (the count is stopIdx - startIdx + 1) and a
        // depth below maxNumLevels; otherwise the node stays a leaf with children null.
        if (stopIdx - startIdx > this.minNumChildElements && level < this.maxNumLevels)
        {
            double[] center = new double[2];
            center[0] = (bounds.max[0] + bounds.min[0]) / 2;
            center[1] = (bounds.max[1] + bounds.min[1]) / 2;
            int[] dimCount = countSplitElements(startIdx, stopIdx, 0, center[0]);
            int dim1Diff = Math.Abs(dimCount[0] - dimCount[1]);
            dimCount = countSplitElements(startIdx, stopIdx, 1, center[1]);
            int dim2Diff = Math.Abs(dimCount[0] - dimCount[1]);
            // Picks the axis whose split at the box centre is more even: if the x counts differ at
            // least as much as the y counts, y (1) is used, else x (0). For example, x counts 9/3
            // and y counts 7/5 give differences 6 and 2, so y is chosen.
            int longDim = (dim1Diff >= dim2Diff) ? 1 : 0;
            int newStartIdx = startIdx;
            int newStopIdx = stopIdx;
            LineSegment3D element;
            // Two-pointer partition: the front index skips centres below the split, the back index
            // skips centres at or above it, and the out-of-place pair is swapped until the indices
            // meet. For example, centres 5,1,7,2 with split 4 become 2,1,7,5, and the indices meet
            // at 2.
            while (newStartIdx != newStopIdx)
            {
                element = this.lst.lineSegments[newStartIdx];
                while (element.center(longDim) < center[longDim] && newStartIdx != newStopIdx)
                {
                    newStartIdx++;
                    element = this.lst.lineSegments[newStartIdx];
                }
                element = this.lst.lineSegments[newStopIdx];
                while (element.center(longDim) >= center[longDim] && newStartIdx != newStopIdx)
                {
                    newStopIdx--;
                    element = this.lst.lineSegments[newStopIdx];
                }
                if (newStartIdx != newStopIdx)
                {
                    LineSegment3D temp = this.lst.lineSegments[newStartIdx];
                    this.lst.lineSegments[newStartIdx] = this.lst.lineSegments[newStopIdx];
                    this.lst.lineSegments[newStopIdx] = temp;
                    newStartIdx++;
                    if (newStopIdx != newStartIdx)
                    {
                        newStopIdx--;
                    }
                }
            }
            // The element where the indices met sets the boundary. If it is below the split it
            // joins the left child; otherwise the left child ends just before it. In the example,
            // centre 7 at index 2 gives children 0..1 and 2..3.
            element = this.lst.lineSegments[newStartIdx];
            if (element.center(longDim) < center[longDim])
            {
                newStopIdx++;
            }
            else
            {
                newStartIdx--;
            }
            SearchTreeNode child1 = buildNode(startIdx, newStartIdx, level + 1);
            SearchTreeNode child2 = buildNode(newStopIdx, stopIdx, level + 1);
            n.children = (child1, child2);
        }
        return n;
    }

    private int[] countSplitElements(int startIdx, int stopIdx, int splitDim, double splitValue)
    {
        int numLeft = 0, numRight = 0;
        for (int i = startIdx; i <= stopIdx; i++)
        {
            LineSegment3D element = this.lst.lineSegments[i];
            // Uses the same strict less-than rule as the partition, so the counts match the split
            // the partition would make.
            if (element.center(splitDim) < splitValue)
            {
                numLeft++;
            }
            else
            {
                numRight++;
            }
        }
        return [numLeft, numRight];
    }

    private Box2D getBounds(int startIdx, int stopIdx)
    {
        // Starts from inverted infinities so the first endpoint sets both bounds; z is ignored.
        Vector2D min = new Vector2D(double.PositiveInfinity, double.PositiveInfinity), max = new Vector2D(double.NegativeInfinity, double.NegativeInfinity);
        for (int i = startIdx; i <= stopIdx; i++)
        {
            LineSegment3D element = this.lst.lineSegments[i];
            if (element.start.x < min.x)
                min.x = element.start.x;
            if (element.stop.x < min.x)
                min.x = element.stop.x;
            if (element.start.y < min.y)
                min.y = element.start.y;
            if (element.stop.y < min.y)
                min.y = element.stop.y;
            if (element.start.x > max.x)
                max.x = element.start.x;
            if (element.stop.x > max.x)
                max.x = element.stop.x;
            if (element.start.y > max.y)
                max.y = element.start.y;
            if (element.stop.y > max.y)
                max.y = element.stop.y;
        }
        return new Box2D(min, max);
    }


}
