// Stand-in for OpenCvSharp4.WpfExtensions (OpenCvSharp.WpfExtensions.BitmapSourceConverter): turns
// an 8-bit OpenCV image (gray, BGR or BGRA) into a WPF bitmap.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            if (src.Depth() != MatType.CV_8U)
                throw new ArgumentException($"Only 8-bit images convert to a bitmap, not {src.Type()}.", nameof(src));
            PixelFormat format = src.Channels() switch
            {
                1 => PixelFormats.Gray8,
                3 => PixelFormats.Bgr24,
                4 => PixelFormats.Bgra32,
                _ => throw new ArgumentException($"An image of {src.Channels()} channels does not convert to a bitmap.", nameof(src)),
            };
            // A clone is continuous, so its rows lie end to end.
            using var continuous = src.Clone();
            int stride = continuous.Cols * continuous.Channels();
            var pixels = new byte[stride * continuous.Rows];
            System.Runtime.InteropServices.Marshal.Copy(continuous.Data, pixels, 0, pixels.Length);
            var bitmap = BitmapSource.Create(continuous.Cols, continuous.Rows, 96, 96, format, null, pixels, stride);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
