/*
 * Declares user32.dll signatures so managed code can enumerate top-level and child windows by
 * callback, read each window's title and class name into caller buffers, and query its parent,
 * screen rectangle and owning thread and process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WindowHandleViewer.ExtendedWindows {
    /// <summary>
    /// user32.dll imports for walking the window tree. Text is read in Unicode.
    /// </summary>
    public static class NativeUtil {
        /// <summary>Returning false stops the enumeration.</summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Sequential layout keeps the fields in the order GetWindowRect fills them through its ref
        /// parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// nMaxCount includes the terminating null, so a buffer sized from GetWindowTextLength
        /// needs one extra character.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>gaFlags 1 (GA_PARENT) gives the parent window.</summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        /// <summary>
        /// The process id comes back through the ref argument; the return value is the thread id.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);
    }
}
