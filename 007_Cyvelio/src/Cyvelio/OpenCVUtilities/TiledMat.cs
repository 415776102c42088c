using OpenCvSharp;

namespace Cyvelio.OpenCVUtilities
{
    /// <summary>
    /// This returns rectanguleur patches of the input image -
    /// where each patch/tile has even width and height
    /// 
    /// Right and bottom tile are different in order to make it work for all
    /// sizes
    /// </summary>
    public class TiledMat
    {
        private Mat mat;        
        private int rows_;
        private int columns_;
        private int tile_width;
        private int tile_height;

        /// <summary>
        /// tile_height and tile_width are floored. For example, 1003 rows split into 4 tile rows
        /// gives a height of 250, and the last tile row takes rows 750 to 1003. If there are fewer
        /// rows than tile rows, the height is 0 and only the last row of tiles has content.
        /// </summary>
        public TiledMat(Mat m_, int tile_rows, int tile_columns)
        {            
            this.mat = m_;            
            this.rows_ = tile_rows;
            this.columns_ = tile_columns;

            // Determine largest even number for tile
            int remainder_height = mat.Rows % tile_rows;
            int remainder_width = mat.Cols % tile_columns;

            tile_height = (mat.Rows - remainder_height) / tile_rows;
            tile_width = (mat.Cols - remainder_width)/tile_columns;
        }

        /// <summary>
        /// Note: the last tile row and the last tile column extend to the image border
        /// </summary>
        /// <param name="tile_row"></param>
        /// <param name="tile_column"></param>
        /// <returns></returns>
        public Mat GetTile(int tile_row, int tile_column)
        {            
            int startrow = tile_row * tile_height;
            int endrow = startrow + tile_height;

            if(tile_row == rows_ - 1)
            {
                endrow = mat.Rows;
            }

            int startcolumn = tile_column * tile_width;
            int endcolumn = startcolumn + tile_width;

            if (tile_column == columns_ - 1)
            {
                endcolumn = mat.Cols;
            }

            // The range indexer returns a sub-matrix that shares data with mat. TiledMat never
            // disposes mat, so mat must outlive every tile.
            return mat[startrow, endrow, startcolumn, endcolumn];
        }
    }
}
