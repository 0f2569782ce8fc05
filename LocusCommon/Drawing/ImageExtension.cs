using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LocusCommon.Drawing {
    public static class ImageExtension {
        /// <summary>
        /// Converts the image through a lossless PNG stream, so the WPF image has the same pixels
        /// and size.
        /// </summary>
        public static ImageSource CreateImageSource(this Image image) {
            var stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);
            stream.Seek(0, SeekOrigin.Begin);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
