// Stand-in for the OpenCvSharp4.WpfExtensions package, which NuGet does not serve here. It holds
// only the one extension method the app calls: a copy of a Mat's 8-bit pixels into a BitmapSource.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            if (src.Depth() != MatType.CV_8U)
            {
                throw new ArgumentException("Only 8-bit images are supported.", nameof(src));
            }

            var format = src.Channels() switch
            {
                1 => PixelFormats.Gray8,
                3 => PixelFormats.Bgr24,
                4 => PixelFormats.Bgra32,
                _ => throw new ArgumentException("Only 1, 3 or 4 channels are supported.", nameof(src))
            };

            var stride = (int)src.Step();
            return BitmapSource.Create(src.Width, src.Height, 96, 96, format, null, src.Data, stride * src.Height, stride);
        }
    }
}
