// Stands in for Family Tree Maker's shared library FTM.Shared, which can't be had:
// image loading, the AlbumWalk tap document test, and the strings the darkroom borrows.
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FTM.Shared
{
    public static class ImageUtils
    {
        public static bool IsTap(string path)
        {
            return string.Equals(Path.GetExtension(path), ".tap", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class GlobalStrings
    {
        public static string AdjustTheSizeOfStampTool => "Adjust the size of the clone stamp";

        public static string AdjustTheSizeOfToolsBrush => "Adjust the size of the tool's brush";
    }
}

namespace FTM.Shared.Controls.ImageProcessing
{
    public static class ImageUtils
    {
        private static readonly PixelFormat[] AlphaFormats =
        {
            PixelFormats.Bgra32, PixelFormats.Pbgra32, PixelFormats.Rgba64, PixelFormats.Prgba64, PixelFormats.Rgba128Float, PixelFormats.Prgba128Float
        };

        public static BitmapSource ImageFromFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
        }

        public static bool HasAlphaChanel(string path)
        {
            return AlphaFormats.Contains(ImageFromFile(path).Format);
        }
    }
}
