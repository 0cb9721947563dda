// Stand-in for the OpenCvSharp4.WpfExtensions package, which NuGet does not serve here. It holds
// only the one extension method the app calls: a copy of an 8-bit BGRA Mat's pixels into a
// BitmapSource, the only kind of Mat that ExtractAndFixSealWindow.ProcessSeal makes.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            if (src.Type() != MatType.CV_8UC4)
            {
                throw new ArgumentException("Only 8-bit BGRA images are supported.", nameof(src));
            }

            var stride = (int)src.Step();
            return BitmapSource.Create(src.Width, src.Height, 96, 96, PixelFormats.Bgra32, null, src.Data, stride * src.Height, stride);
        }
    }
}
