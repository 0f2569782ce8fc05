/*
 * Builds a tree snapshot of desktop windows through NativeUtil wrappers around Win32 calls.
 * GetDesktopWindows enumerates top-level windows and fills each entry with its title, class,
 * screen bounds and owning process id. For a positive depth, AddChildWindowHandleInfo then
 * attaches direct children recursively, one level per call. Child entries get handle, name, class
 * and bounds but no ProcessId. WindowHandleInfoCollection wraps a List to hold each level and adds
 * a depth-first search by handle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using WindowHandleViewer.ExtendedWindows;

namespace WindowHandleViewer.Models {
    public class WindowHandleInfo {
        private System.IntPtr _handle;
        private string _name;
        private string _class;
        private Rect _bounds;
        private uint? _processId;
        private WindowHandleInfoCollection _children;

        public System.IntPtr Handle { get { return _handle; } set { _handle = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Class { get { return _class; } set { _class = value; } }
        public Rect Bounds { get { return _bounds; } set { _bounds = value; } }
        public uint? ProcessId { get { return _processId; } set { _processId = value; } }
        public WindowHandleInfoCollection Children { get { return _children; } }

        public WindowHandleInfo() {
            _name = null;
            _class = null;
            _children = new WindowHandleInfoCollection();
        }

        public WindowHandleInfo(IEnumerable<WindowHandleInfo> children) : this() {
            _children.AddRange(children);
        }

        /// <summary>
        /// Copies every field except the children, which become the given collection itself. This
        /// lets a tree be rebuilt with a different set of children under the same window data.
        /// </summary>
        public WindowHandleInfo CreateBodyClone(WindowHandleInfoCollection children) {
            return new WindowHandleInfo {
                _handle = _handle,
                _name = _name,
                _class = _class,
                _bounds = _bounds,
                _processId = _processId,
                _children = children
            };
        }

        public static string GetWindowName(System.IntPtr hWnd) {
            int maxLength = NativeUtil.GetWindowTextLength(hWnd);
            // The capacity is the text length plus one for the terminating character. A length of
            // zero or less returns "Untitled" instead of reading the text.
            if (0 < maxLength) {
                var sb = new StringBuilder(maxLength + 1);
                NativeUtil.GetWindowText(hWnd, sb, sb.Capacity);
                return sb.ToString();
            } else {
                return "Untitled";
            }
        }

        public static string GetWindowClassName(System.IntPtr hWnd) {
            // The builder's capacity is passed as the size limit, so the class name that comes
            // back must fit within 1024 characters.
            var sb = new StringBuilder(1024);
            NativeUtil.GetClassName(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static Rect GetWindowRect(System.IntPtr hWnd) {
            NativeUtil.RECT rect = new NativeUtil.RECT();
            NativeUtil.GetWindowRect(hWnd, ref rect);
            // Win32 reports edges, so width and height are differences between them: left 100 and
            // right 400 give a width of 300.
            return new Rect(
                rect.left,
                rect.top,
                rect.right - rect.left,
                rect.bottom - rect.top
            );
        }

        public static uint GetProcessId(System.IntPtr hWnd) {
            // Starts at 0, which is what is returned if the call does not write an id.
            uint processId = 0;
            NativeUtil.GetWindowThreadProcessId(hWnd, ref processId);
            return processId;
        }

        /// <summary>
        /// remainingNestCount counts the further levels below the children added here. A value of 0
        /// adds only direct children, and 1 also adds grandchildren.
        /// </summary>
        public static void AddChildWindowHandleInfo(System.IntPtr hParentWnd, WindowHandleInfo parentInfo, int remainingNestCount) {
            var childWindows = new WindowHandleInfoCollection();

            NativeUtil.EnumChildWindows(
                hParentWnd,
                (System.IntPtr hChildWnd, System.IntPtr lparam) => {
                    // EnumChildWindows also walks the descendants; only direct children are listed
                    // here, and the recursion below adds the deeper levels up to remainingNestCount.
                    if (NativeUtil.GetAncestor(hChildWnd, 1) != hParentWnd) {
                        return true;
                    }

                    var info = new WindowHandleInfo();
                    info.Handle = hChildWnd;
                    info.Name = GetWindowName(hChildWnd);
                    info.Class = GetWindowClassName(hChildWnd);
                    info.Bounds = GetWindowRect(hChildWnd);

                    if (remainingNestCount > 0) {
                        AddChildWindowHandleInfo(hChildWnd, info, remainingNestCount - 1);
                    }

                    // A child is added only after its own subtree is filled. The whole level is
                    // appended to parentInfo once enumeration has finished.
                    childWindows.Add(info);

                    return true;
                },
                System.IntPtr.Zero);

            parentInfo.Children.AddRange(childWindows);
        }

        public static WindowHandleInfoCollection GetDesktopWindows(int searchDepth) {
            var windows = new WindowHandleInfoCollection();

            // Limits the enumeration. Each window decrements it, and enumeration stops once it
            // drops below zero, which happens on the 1025th window. That window is still added,
            // and the method then throws instead of returning a partial list. Exactly 1024 windows
            // leave it at 0 and succeed.
            var count = 1024;

            NativeUtil.EnumWindows(
                (System.IntPtr hWnd, System.IntPtr lparam) => {
                    var info = new WindowHandleInfo();
                    info.Handle = hWnd;
                    info.Name = GetWindowName(hWnd);
                    info.Class = GetWindowClassName(hWnd);
                    info.Bounds = GetWindowRect(hWnd);
                    info.ProcessId = GetProcessId(hWnd);

                    // searchDepth counts levels below the top-level windows. A value of 0 collects
                    // only top-level windows, 1 adds their direct children, and 2 adds
                    // grandchildren.
                    if (searchDepth > 0) {
                        AddChildWindowHandleInfo(hWnd, info, searchDepth - 1);
                    }

                    windows.Add(info);

                    return --count >= 0;
                },
                System.IntPtr.Zero);

            if (count < 0) {
                throw new System.Exception();
            }

            return windows;
        }
    }

    /// <summary>
    /// Thin IList wrapper over a private List. Each member forwards to that list except
    /// FindDescendant.
    /// </summary>
    public class WindowHandleInfoCollection : IList<WindowHandleInfo> {
        private List<WindowHandleInfo> _list;

        public WindowHandleInfo this[int index] { get { return _list[index]; } set { _list[index] = value; } }
        public int Count { get { return _list.Count; } }
        public bool IsReadOnly { get { return ((IList<WindowHandleInfo>)_list).IsReadOnly; } }

        public WindowHandleInfoCollection() {
            _list = new List<WindowHandleInfo>();
        }

        public void Add(WindowHandleInfo item) {
            _list.Add(item);
        }

        public void AddRange(IEnumerable<WindowHandleInfo> collection) {
            _list.AddRange(collection);
        }

        public void Clear() {
            _list.Clear();
        }

        public bool Contains(WindowHandleInfo item) {
            return _list.Contains(item);
        }

        /// <summary>
        /// Depth-first pre-order search: an item is checked before its subtree, and its whole
        /// subtree is searched before the next sibling. Returns the first match, or null when none
        /// is found, including on an empty collection.
        /// </summary>
        public WindowHandleInfo FindDescendant(System.IntPtr handle) {
            foreach (var item in this) {
                if (item.Handle == handle) {
                    return item;
                }

                var descendant = item.Children.FindDescendant(handle);

                if (descendant != null) {
                    return descendant;
                }
            }

            return null;
        }

        public void CopyTo(WindowHandleInfo[] array, int arrayIndex) {
            _list.CopyTo(array, arrayIndex);
        }

        public IEnumerator<WindowHandleInfo> GetEnumerator() {
            return _list.GetEnumerator();
        }

        public int IndexOf(WindowHandleInfo item) {
            return _list.IndexOf(item);
        }

        public void Insert(int index, WindowHandleInfo item) {
            _list.Insert(index, item);
        }

        public bool Remove(WindowHandleInfo item) {
            return _list.Remove(item);
        }

        public void RemoveAt(int index) {
            _list.RemoveAt(index);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return _list.GetEnumerator();
        }
    }
}
