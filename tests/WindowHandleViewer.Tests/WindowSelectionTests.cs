/*
 * Tests a recursive handle search in a window tree, grouping of top-level windows by process, and
 * the view model's private filter that keeps windows whose bounds hold a point. Anywhere is a
 * shared rectangle where position does not matter.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using WindowHandleViewer.Models;
using WindowHandleViewer.Models.Process;
using Xunit;

namespace WindowHandleViewer.Tests {
    public class WindowSelectionTests {
        static readonly Rect Anywhere = new Rect(0, 0, 10, 10);

        [Fact]
        public void FindDescendantFindsAGrandchildAndNothingForAnUnknownHandle() {
            var windows = new WindowHandleInfoCollection {
                TestData.Window(1, Anywhere, 1),
                TestData.Window(2, Anywhere, 1, TestData.Window(3, Anywhere, null, TestData.Window(4, Anywhere, null)))
            };

            // Handle 4 sits three levels down under 2 and 3, so the search must descend through
            // children.
            Assert.Equal("Window 4", windows.FindDescendant(new IntPtr(4)).Name);
            Assert.Null(windows.FindDescendant(new IntPtr(5)));
        }

        [Fact]
        public void GetProcessesGroupsTopLevelWindowsByRunningProcess() {
            // The test's own process id is sure to be running.
            var ownId = (uint)Process.GetCurrentProcess().Id;
            var own = TestData.Window(1, Anywhere, ownId, TestData.Window(2, Anywhere, null));
            var childOnly = TestData.Window(3, Anywhere, null);
            // An id expected to match no running process.
            var noProcess = TestData.Window(4, Anywhere, uint.MaxValue);

            var processes = ProcessHandleInfo.GetProcesses(new[] { own, childOnly, noProcess });

            var process = Assert.Single(processes);
            Assert.Equal(ownId, process.Id);
            // Only own is grouped: childOnly has no id and noProcess names no running process.
            Assert.Same(own, Assert.Single(process.Windows));
            Assert.Empty(ProcessHandleInfo.GetProcesses(new[] { childOnly, noProcess }));
        }

        [Fact]
        public void LocationFilterKeepsOnlyWindowsHoldingThePoint() {
            // The filter is private, so reflection reaches it by name.
            var filter = typeof(MainWindowViewModel).GetMethod("_filteringHandleInfosByLocation", BindingFlags.Instance | BindingFlags.NonPublic);
            var viewModel = TestData.CreateViewModel();
            var windows = new WindowHandleInfoCollection {
                TestData.Window(1, new Rect(0, 0, 100, 100), 1,
                    TestData.Window(2, new Rect(10, 10, 20, 20), null),
                    TestData.Window(3, new Rect(50, 50, 10, 10), null)),
                // The child holds the point but its parent does not, so neither is listed.
                TestData.Window(4, new Rect(500, 500, 50, 50), 1, TestData.Window(5, new Rect(0, 0, 100, 100), null))
            };

            var hit = (WindowHandleInfoCollection)filter.Invoke(viewModel, new object[] { windows, new Point(15, 15) });
            var miss = (WindowHandleInfoCollection)filter.Invoke(viewModel, new object[] { windows, new Point(1000, 1000) });

            // At (15,15) window 1 holds the point, and of its children only 2 (spanning 10 to 30)
            // does, while 3 spans 50 to 60.
            var top = Assert.Single(hit);
            Assert.Equal(new IntPtr(1), top.Handle);
            Assert.Equal(new IntPtr(2), Assert.Single(top.Children).Handle);
            Assert.Empty(miss);
            // The input keeps all its children, so the filter builds new collections rather than
            // pruning them.
            Assert.Equal(2, windows[0].Children.Count);
            Assert.Single(windows[1].Children);
        }
    }
}
