/*
 * Groups already-enumerated window entries by the process that owns them. GetProcesses creates one
 * entry per running process with its id and name. It attaches every window whose ProcessId equals
 * that id, and keeps only processes that received at least one window. Handle and Path are left
 * unset here.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using WindowHandleViewer.Models;

namespace WindowHandleViewer.Models.Process {
    public class ProcessHandleInfo {
        private System.IntPtr _handle;
        private uint _id;
        private string _name;
        private string _path;
        private WindowHandleInfoCollection _windows;

        public System.IntPtr Handle { get { return _handle; } set { _handle = value; } }
        public uint Id { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Path { get { return _path; } set { _path = value; } }
        public WindowHandleInfoCollection Windows { get { return _windows; } }

        public ProcessHandleInfo() {
            _windows = new WindowHandleInfoCollection();
        }

        public static ICollection<ProcessHandleInfo> GetProcesses(IEnumerable<WindowHandleInfo> windows) {
            return
                System.Diagnostics.Process.GetProcesses()
                .Select(item => {
                    var phi = new ProcessHandleInfo();
                    phi.Id = (uint)item.Id;
                    phi.Name = item.ProcessName;
                    // Only entries with a ProcessId can match, because comparing a null ProcessId
                    // with a uint is false. Windows without an id are therefore never attached to
                    // any process.
                    phi.Windows.AddRange(
                        windows
                            .Where(whi => whi.ProcessId == phi.Id));
                    return phi;
                })
                .Where(item => item.Windows.Count > 0)
                .ToArray();
        }
    }
}
