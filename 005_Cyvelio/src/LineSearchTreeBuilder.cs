/// <summary>
/// Builds the bounding-box tree of a PolyLineSearchTree by recursively splitting its segment array.
/// buildLineSearchTree sets the limits and starts from the whole array. buildNode computes a node's
/// box, picks the axis whose midpoint split is more even, partitions that node's segments in place
/// around the midpoint and recurses into both halves. Because segments are swapped in the shared
/// array, each node's idxRange refers to the reordered array that the search code reads afterwards.
/// </summary>
public class LineSearchTreeBuilder
{
    /// <summary>
    /// These limits are set in buildLineSearchTree, which must run before buildNode uses them.
    /// </summary>
    private Int32 maxNumLevels;
    private Int32 minNumChildElements;
    private PolyLineSearchTree lst;

    public LineSearchTreeBuilder(PolyLineSearchTree lst)
    {
        this.lst = lst;
    }

    /// <summary>
    /// A node is split only when it holds more than 11 segments (stopIdx - startIdx above 10) and
    /// its level is below 15; otherwise it stays a leaf.
    /// </summary>
    public void buildLineSearchTree()
    {
        minNumChildElements = 10;
        maxNumLevels = 15;
        lst.root = buildNode(0, lst.lineSegments.Length-1, 0);
    }

    private SearchTreeNode buildNode(Int32 startIdx, Int32 stopIdx, Int32 level)
    {
        Box2D bounds = getBounds(startIdx, stopIdx);
        SearchTreeNode node = new SearchTreeNode();
        node.box = bounds;
        node.idxRange = (startIdx, stopIdx);
        if (stopIdx - startIdx > minNumChildElements && level < maxNumLevels) {
            // The split values are the midpoints of the node box in x and y; a segment goes left
            // when its center lies strictly below the value.
            double[] splitValues = new double[]{ (bounds.max[0] + bounds.min[0]) / 2.0, (bounds.max[1] + bounds.min[1]) / 2.0 };

            int[] count = countSplitElements(startIdx, stopIdx, 0, splitValues[0]);
            int countDim0 = Math.Abs(count[0] - count[1]);
            count = countSplitElements(startIdx, stopIdx, 1, splitValues[1]);
            int countDim1 = Math.Abs(count[0] - count[1]);

            // The axis with the smaller count difference is chosen, and ties go to y. Example: 20
            // segments that split 18/2 on x and 11/9 on y give differences of 16 and 2, so y is
            // used.
            int splitdim = (countDim0 >= countDim1) ? 1 : 0;

            int i = startIdx;
            int j = stopIdx;

            // A two-pointer partition: i skips segments already below the split, j skips those at
            // or above it, and each misplaced pair is swapped until the pointers meet.
            while (i != j) {
                var l = lst.lineSegments[i];
                while (l.center(splitdim) < splitValues[splitdim] && i!=j) {
                    i = i + 1;
                    l = lst.lineSegments[i];
                }                    
                l = lst.lineSegments[j];
                while (l.center(splitdim) >= splitValues[splitdim] && i!=j) {
                    j = j - 1;
                    l = lst.lineSegments[j];
                }
                if(i != j) {
                    LineSegment3D tmp = lst.lineSegments[i];
                    lst.lineSegments[i] = lst.lineSegments[j];
                    lst.lineSegments[j] = tmp;
                    i+=1;
                    if (j!=i) {
                        j-=1;
                    }

                }
            }
            
            // The loop ends with i equal to j; this step puts the meeting segment on its side, so
            // the left range ends at i and the right range starts at j with no gap or overlap.
            var le = lst.lineSegments[i];
            if (le.center(splitdim) < splitValues[splitdim]) {
                j += 1;
            } else {
                i-=1;
            }

            SearchTreeNode childLeft = buildNode(startIdx, i, level + 1);
            SearchTreeNode childRight = buildNode(j, stopIdx, level + 1);
            node.children = (childLeft, childRight);
        }
        return node;
    }

    /// <summary>
    /// Returns {below, at or above} counts of segment centers along splitDim over the inclusive
    /// range.
    /// </summary>
    private Int32[] countSplitElements(Int32 startIdx, Int32 stopIdx, Int32 splitDim, Double splitValue)
    {
        int countLessThan = 0;
        int countAboveEqual = 0;
        for (int i = startIdx; i <= stopIdx; i++) {
            if (lst.lineSegments[i].center(splitDim) < splitValue) {
                countLessThan += 1;
            }
            else {
                countAboveEqual += 1;
            }
        }

        return new Int32[]{countLessThan, countAboveEqual};
    }

    /// <summary>
    /// Bounds start at plus and minus infinity and are widened by both endpoints of each segment in
    /// x and y; z is ignored.
    /// </summary>
    private Box2D getBounds(Int32 startIdx, Int32 stopIdx)
    {
        Vector2D min = new Vector2D(Double.PositiveInfinity, Double.PositiveInfinity);
        Vector2D max = new Vector2D(Double.NegativeInfinity, Double.NegativeInfinity);
        for (int i = startIdx; i <= stopIdx; i++) {
            var line = lst.lineSegments[i];
            if (line.start.x < min.x)  { min.x = line.start.x; }
            if (line.stop.x < min.x)   { min.x = line.stop.x;  }
            if (line.start.y < min.y)  { min.y = line.start.y; }
            if (line.stop.y < min.y)   { min.y = line.stop.y;  }
            if (line.start.x > max.x)  { max.x = line.start.x; }
            if (line.stop.x > max.x)   { max.x = line.stop.x;  }
            if (line.start.y > max.y)  { max.y = line.start.y; }
            if (line.stop.y > max.y)   { max.y = line.stop.y;  }
        }
        return new Box2D(min, max);
    }
}
