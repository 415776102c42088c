using Cyvelio.GroundModel.Core.SegyScanner;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Cyvelio.UI.SegyScanner
{
    /// <summary>
    /// Draws a sample histogram as grey bars on white, the tallest bin reaching the top of the
    /// image, one bar per bin across the width.
    /// </summary>
    public class SegyHistogramRenderer : IHistogramRenderer
    {
        public BitmapSource Render(HistogramBins bins, int widthPx, int heightPx)
        {
            using var image = new Mat(new Size(widthPx, heightPx), MatType.CV_8UC3, Scalar.All(255));
            int[] counts = bins.Counts ?? Array.Empty<int>();
            int max = counts.Length == 0 ? 0 : counts.Max();
            for (int i = 0; i < counts.Length && max > 0; i++)
            {
                int left = i * widthPx / counts.Length;
                int right = (i + 1) * widthPx / counts.Length;
                int top = heightPx - (int)Math.Round((double)counts[i] * heightPx / max);
                image.Rectangle(new Point(left, top), new Point(Math.Max(left, right - 1), heightPx), Scalar.All(100), -1);
            }
            return image.ToBitmapSource();
        }
    }
}
