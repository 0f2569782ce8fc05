/*
 * Captures the desktop, or loads a saved capture, into one GDI+ image that every instance method
 * reads. Callers get it as a WPF image source, optionally with a highlighted rectangle, or save it
 * as PNG or BMP.
 */
using System.IO;
using System.Windows;
using System.Windows.Forms;
using LocusCommon.Drawing;
using System.Windows.Interop;

using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;

namespace WindowHandleViewer.DesktopDrawing
{
	public class DesktopCaptureImage
	{
		public static readonly int ImageTypePng = 0;
		public static readonly int ImageTypeBitmap = 1;
		private Image _sourceImage;

		private DesktopCaptureImage(Image sourceImage)
		{
			_sourceImage = sourceImage;
		}

		public ImageSource GetImageSource()
		{
			return _sourceImage.CreateImageSource();
		}

		/// <summary>
		/// Fractional rectangle coordinates are truncated toward zero.
		/// </summary>
		public ImageSource GetMarkedImageSource( Rect rect )
		{
			Rectangle targetRect = new Rectangle();
			targetRect.X = (int)rect.X;
			targetRect.Y = (int)rect.Y;
			targetRect.Width = (int)rect.Width;
			targetRect.Height = (int)rect.Height;

			// Marking a clone leaves the held capture unchanged.
			using (Image targetImage = (Image)_sourceImage.Clone())
			{
				using (Graphics g = Graphics.FromImage(targetImage))
				using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(80, System.Drawing.Color.Yellow)))
				using (System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(180, System.Drawing.Color.Red), 5.0F))
				{
					// Filling before outlining keeps the red border untinted by the translucent
					// yellow.
					g.FillRectangle(brush, targetRect);
					g.DrawRectangle(pen, targetRect);
				}
				return targetImage.CreateImageSource();
			}
		}

		public System.Windows.Size GetImageSize()
		{
			return new System.Windows.Size(_sourceImage.Width, _sourceImage.Height);
		}

		public void OutputToStream( Stream stream, int imageType)
		{
			ImageFormat imageFormat = ImageFormat.Png;
			// Any other type value falls back to PNG.
			if(imageType == ImageTypeBitmap ){
				imageFormat = ImageFormat.Bmp;
			}
			_sourceImage.Save(stream, imageFormat);
		}

		public static DesktopCaptureImage Create()
		{
			int rightPos = 0; // 幅
			int bottomPos = 0; // 高さ

			// The bitmap spans from the origin to the farthest screen edges, so two 1920x1080
			// screens side by side give 3840x1080. Screen areas at negative coordinates are not
			// captured.
			foreach (Screen screen in Screen.AllScreens)
			{
				Rectangle r = screen.Bounds;
				if (rightPos < r.Right) rightPos = r.Right;  //最大の幅
				if (bottomPos < r.Bottom) bottomPos = r.Bottom; //最大の高さ
			}
			Bitmap image = new Bitmap(rightPos, bottomPos);
			
	
			Graphics g = Graphics.FromImage(image);


			g.CopyFromScreen(new System.Drawing.Point(0, 0), new System.Drawing.Point(0, 0), new  System.Drawing.Size(rightPos, bottomPos));
			g.Dispose();
			return new DesktopCaptureImage(image);

		}

		public static DesktopCaptureImage Create(Stream imageStream, int imageType)
		{
			// GDI+ requires this stream to stay open while the image is used.
			Image sourceImage = Image.FromStream( imageStream );
			return new DesktopCaptureImage(sourceImage);

		}
	}
}
