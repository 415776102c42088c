/*
 * Tracks a zero-based current page over a fixed number of lines split into pages of equal size.
 * Page count, the current line range and navigation are all derived from those three values, and
 * moves that would leave the page range are ignored.
 */
namespace Cyvelio
{
    public class Paginator
    {
        int CurrentPage_;
        int LinesInPage_;
        int TotalLines_;

        public Paginator(int linesInPage, int totalLines)
        {
            this.LinesInPage_ = linesInPage;
            this.TotalLines_ = totalLines;
        }

        /// <summary>
        /// Page size 1 with zero lines gives zero pages and avoids dividing by zero.
        /// </summary>
        public Paginator()
        {
            this.LinesInPage_ = 1;
            this.TotalLines_ = 0;
        }

        public int CurrentPage()
        {
            return CurrentPage_;
        }

        /// <summary>
        /// With 25 lines at 10 per page, page 0 gives (0, 10) and page 2, the last, gives (20, 5).
        /// </summary>
        public (int FirstLine, int TakeLinesCount) GetCurrentPageRange()
        {
            int firstLine = this.CurrentPage() * this.LinesInPage_;
            if (this.CanNextPage())
            {
                return (firstLine, this.LinesInPage_);
            }

            int remainingLines = this.TotalLines_ - firstLine;

            return (firstLine, remainingLines);
        }

        /// <summary>
        /// Ceiling division: 25 lines at 10 per page leave remainder 5, giving 1 + 20 / 10 = 3
        /// pages, while 20 lines give exactly 2.
        /// </summary>
        public int NumberOfPages()
        {
            int remainder = (this.TotalLines_ % this.LinesInPage_);
            if (remainder == 0)
            {
                return this.TotalLines_ / this.LinesInPage_;
            }
            return  1 + ((this.TotalLines_ - remainder) / this.LinesInPage_);
        }

        public bool CanNextPage()
        {
            // The last page is NumberOfPages() - 1, because pages are numbered from zero.
            return this.CurrentPage_ < this.NumberOfPages() - 1;
        }
        public bool CanPreviousPage()
        {
            return this.CurrentPage_ > 0;
        }
        public void NextPage()
        {
            if (this.CanNextPage())
            {
                this.CurrentPage_++;
            }
        }

        public void PreviousPage()
        {
            if (this.CanPreviousPage())
            {
                this.CurrentPage_--;
            }
        }

        public void GotoFirstPage()
        {
            this.CurrentPage_ = 0;
        }
        public void GotoLastPage()
        {
            this.CurrentPage_ = this.NumberOfPages() - 1;
        }
    }
}
