/*
 * Captures the live desktop and checks it matches the screen size, then writes it as PNG to a
 * memory stream and reads it back to check the size survives.
 */
using System.IO;
using System.Windows;
using WindowHandleViewer.DesktopDrawing;
using Xunit;

namespace WindowHandleViewer.Tests {
    public class DesktopCaptureImageTests {
        [Fact]
        public void CaptureCoversTheScreenAndSurvivesAStreamRoundTrip() {
            // The README runs the tests under xvfb-run with a 1280x1024 screen.
            var capture = DesktopCaptureImage.Create();
            Assert.Equal(new Size(1280, 1024), capture.GetImageSize());

            var stream = new MemoryStream();
            capture.OutputToStream(stream, DesktopCaptureImage.ImageTypePng);
            // Rewinds so Create reads the PNG from its first byte.
            stream.Position = 0;
            Assert.Equal(new Size(1280, 1024), DesktopCaptureImage.Create(stream, DesktopCaptureImage.ImageTypePng).GetImageSize());
        }
    }
}
