/*
 * Saves a view model filled with a window tree, processes, an update time and a small capture
 * through LoadWriter, loads it into a fresh view model and checks every part; a second test feeds
 * headers that Load must refuse. Describe flattens a window tree to one string so whole trees
 * compare in one assertion.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using WindowHandleViewer.DesktopDrawing;
using WindowHandleViewer.Models;
using WindowHandleViewer.Models.Process;
using Xunit;

namespace WindowHandleViewer.Tests {
    public class LoadWriterTests {
        static string Describe(WindowHandleInfoCollection windows) {
            // Each window becomes handle|name|class|bounds|id, with a missing id written as null,
            // then its children in brackets, recursively; siblings are joined by semicolons.
            return string.Join(";", windows.Select(w =>
                $"{w.Handle}|{w.Name}|{w.Class}|{w.Bounds}|{w.ProcessId?.ToString() ?? "null"}[{Describe(w.Children)}]"));
        }

        [Fact]
        public void SaveThenLoadKeepsWindowsProcessesDateAndCapture() {
            var child = TestData.Window(0x101, new System.Windows.Rect(15, 40, 290, 170), null);
            // A non-ASCII name checks that text survives the round trip.
            child.Name = "メモ帳 - 無題";
            var windows = new WindowHandleInfoCollection {
                TestData.Window(0x100, new System.Windows.Rect(10, 20, 300, 200), 1234, child),
                TestData.Window(0x200, new System.Windows.Rect(-8, -8, 1296, 1040), 5678)
            };
            var source = TestData.CreateViewModel();
            source.Binding_Windows = windows;
            source.Binding_Processes = new[] {
                new ProcessHandleInfo { Name = "notepad", Path = @"C:\Windows\notepad.exe", Id = 1234 },
                new ProcessHandleInfo { Name = "explorer", Id = 5678 }
            };
            source.UpdateDateTime = new DateTime(2026, 1, 2, 3, 4, 5);
            using (var bitmap = new Bitmap(4, 3))
            using (var png = new MemoryStream()) {
                bitmap.Save(png, ImageFormat.Png);
                png.Position = 0;
                source.SetDesktopImage(DesktopCaptureImage.Create(png, DesktopCaptureImage.ImageTypePng));
            }

            var dump = new MemoryStream();
            LoadWriter.Save(dump, source);
            // Rewinds so Load reads the dump from its start.
            dump.Position = 0;
            var loaded = TestData.CreateViewModel();
            LoadWriter.Load(dump, loaded);

            Assert.Equal(Describe(windows), Describe(loaded.Binding_Windows));
            Assert.Equal(source.UpdateDateTime, loaded.UpdateDateTime);
            Assert.Equal(new System.Windows.Size(4, 3), loaded.GetDesktopImage().GetImageSize());
            var processes = loaded.Binding_Processes.ToArray();
            Assert.Equal(new[] { "notepad", "explorer" }, processes.Select(p => p.Name));
            Assert.Equal(new[] { @"C:\Windows\notepad.exe", null }, processes.Select(p => p.Path));
            // Process 1234 owns only top-level handle 0x100; the child 0x101 has no id and is not
            // listed.
            Assert.Equal(new[] { (IntPtr)0x100 }, processes[0].Windows.Select(w => w.Handle));
            Assert.Equal(new[] { (IntPtr)0x200 }, processes[1].Windows.Select(w => w.Handle));
        }

        [Fact]
        public void LoadRefusesWrongMagicNumberAndWrongVersion() {
            var wrongMagic = new MemoryStream();
            // Twelve bytes that differ from the magic used below, padded with spaces.
            new BinaryWriter(wrongMagic).Write(Encoding.ASCII.GetBytes("NOT A DUMP!!" + new string(' ', 16)));
            wrongMagic.Position = 0;
            Assert.Throws<NotSupportedException>(() => LoadWriter.Load(wrongMagic, TestData.CreateViewModel()));

            var wrongVersion = new MemoryStream();
            var writer = new BinaryWriter(wrongVersion);
            writer.Write(Encoding.ASCII.GetBytes("A32WINHDLVW "));
            // The expected magic followed by version 1, which Load must reject.
            writer.Write((ulong)1);
            // Pushes buffered bytes into the stream before it is rewound.
            writer.Flush();
            wrongVersion.Position = 0;
            Assert.Throws<NotSupportedException>(() => LoadWriter.Load(wrongVersion, TestData.CreateViewModel()));
        }
    }
}
