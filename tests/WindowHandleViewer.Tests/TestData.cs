/*
 * Builds test objects: a view model made without its own constructor, and windows whose name and
 * class derive from the handle.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows;
using LocusCommon.Windows.ViewModels;
using WindowHandleViewer;
using WindowHandleViewer.Models;

namespace WindowHandleViewer.Tests {
    static class TestData {
        /// <summary>
        /// A view model without its constructor, which would refresh from the real desktop; only
        /// its binding store is set up.
        /// </summary>
        public static MainWindowViewModel CreateViewModel() {
            // No constructor runs here, so the base's dictionary initializer has not run either.
            var viewModel = (MainWindowViewModel)FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));
            // Runs only the base constructor on this object, creating the dictionary the binding
            // getters and setters need.
            typeof(ExtendedViewModelBase)
                .GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                .Invoke(viewModel, null);
            return viewModel;
        }

        /// <summary>
        /// Handle 0x101 gives Name "Window 257" and Class "Class257", as the int prints in decimal.
        /// </summary>
        public static WindowHandleInfo Window(int handle, Rect bounds, uint? processId, params WindowHandleInfo[] children) {
            return new WindowHandleInfo(children) {
                Handle = new IntPtr(handle),
                Name = "Window " + handle,
                Class = "Class" + handle,
                Bounds = bounds,
                ProcessId = processId
            };
        }
    }
}
