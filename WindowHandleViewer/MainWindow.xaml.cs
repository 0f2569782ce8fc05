/*
 * Backs the main window of a viewer for desktop windows through a view model whose commands
 * refresh, select, click, save and load. A refresh minimizes the window, captures the desktop,
 * reads the window tree to the depth typed by the user, and groups that tree into processes.
 * Selecting a handle or clicking the capture fills detail fields, marks the window on the preview,
 * or builds a tree holding only the windows under the clicked point. The capture, window tree and
 * process list are shared state that later commands read, so the constructor fills them before any
 * command can run.
 */
using LocusCommon.Windows.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WindowHandleViewer.DesktopDrawing;
using WindowHandleViewer.ExtendedControls.CommandParameter;
using WindowHandleViewer.Models;
using WindowHandleViewer.Models.Process;

namespace WindowHandleViewer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }

    public class MainWindowViewModel : ExtendedViewModelBase
    {
        /// <summary>
        /// One shared empty collection, used by every instance whenever no process is selected.
        /// </summary>
        static WindowHandleInfoCollection __emptyWindows = new WindowHandleInfoCollection();

        /// <summary>
        /// Values match the order of the tabs bound to Binding_TabIndex; setting one of them
        /// switches the visible tab.
        /// </summary>
        static class TabIndex
        {
            /// <summary>全てのウィンドウにより選別する</summary>
            public static readonly int AllHandles = 0;
            /// <summary>プロセスによりウィンドウを選別する</summary>
            public static readonly int ProcessGroups = 1;
            /// <summary>位置情報により選別する</summary>
            public static readonly int LocationFiltered = 2;
        }

        /// <summary>
        /// Desktop capture from the last refresh or load; selection, clicks and preview all read
        /// it, so it must be set before any of them run.
        /// </summary>
        DesktopCaptureImage _captureImage;

        /// <summary>
        /// Plain property with no change notification; a refresh sets it through the field.
        /// </summary>
        public DateTime UpdateDateTime { get { return _updateDateTime; } set { _updateDateTime = value; } }
        DateTime _updateDateTime;

        public MainWindowViewModel()
        {
            // Subscribes before any binding is set, so selection changes are handled from the
            // start.
            PropertyChanged += MainWindowViewModel_PropertyChanged;
            // Set before the first refresh, because the refresh saves this state and restores it
            // afterwards.
            Binding_WindowState = WindowState.Normal;

            #region Definition of Commands
            Command_Refresh = new DelegateCommand(param =>
            {
                _refreshWindowInfo();
            });
            Command_HandleItemSelect = new DelegateCommand(param =>
            {
                _selected((IntPtr)param);
            });
            Command_ImageClick = new DelegateCommand(param =>
            {
                _imageClicked((ClickableControlClickParameter)param);
            });
            Command_SaveFile = new DelegateCommand(param =>
            {
                _saveFile();
            });
            Command_LoadFile = new DelegateCommand(param =>
            {
                _loadFile();
            });
            #endregion

            // Must be set before the refresh below, which parses it to get the search depth.
            Binding_SearchDepth = "3";

            // 画像を取得し、ウィンドウ情報を取得する
            _refreshWindowInfo();
        }

        /// <summary>
        /// When the process selection changes, shows that process's windows, or the shared empty
        /// list when the selection is cleared.
        /// </summary>
        private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Binding_ProcessesSelectedItem):
                    if (Binding_ProcessesSelectedItem == null)
                    {
                        Binding_ProcessWindows = __emptyWindows;
                        break;
                    }
                    var selectedProc = (ProcessHandleInfo)Binding_ProcessesSelectedItem;
                    Binding_ProcessWindows = selectedProc.Windows;
                    break;
            }
        }

        /// <summary>
        /// Turns the depth text into a number; text that is not a number, such as "abc", shows a
        /// notice and gives 0. Negative text such as "-1" parses and is returned as is.
        /// </summary>
        private int _getSearchDepth()
        {
            int depth = 0;
            if (int.TryParse(Binding_SearchDepth, out depth))
            {
                return depth;
            }

            MessageBox.Show("検索の深さが数値で指定されていないため 0 が使用されます。");
            
            return 0;
        }

        /// <summary>
        /// The order of steps matters: minimize, wait, capture, read windows, restore, then build
        /// processes from the fresh window tree.
        /// </summary>
        private void _refreshWindowInfo()
        {
            var originalWindowState = Binding_WindowState;
            // Minimizing first keeps this window out of the capture.
            Binding_WindowState = WindowState.Minimized;

            // 炎が表示されないように止まる問題回避！
            Thread.Sleep(1000);

            // The wait above blocks the UI thread for one second.
            _captureImage = DesktopCaptureImage.Create();
            Binding_Windows = WindowHandleInfo.GetDesktopWindows(_getSearchDepth());

            Binding_WindowState = originalWindowState;

            // 再前面に表示！
            Application.Current.MainWindow.Topmost = true;
            // Setting Topmost on and then off raises the window to the front without leaving it
            // always on top.
            Application.Current.MainWindow.Topmost = false;

            // プロセス情報を更新する
            Binding_Processes = ProcessHandleInfo.GetProcesses(Binding_Windows);

            _updateDateTime = DateTime.Now;

            // Replaces any marked preview from an earlier selection with the plain new capture.
            UpdatePreviewImage();
        }

        /// <summary>
        /// The handle text is shown even when the handle is not in the tree; in that case title,
        /// class and preview keep their earlier values.
        /// </summary>
        void _selected(IntPtr handle)
        {
            Binding_ItemWindowHandleStr = handle.ToString();

            var findItem = Binding_Windows.FindDescendant(handle);
            if (findItem == null) return;

            Binding_ItemWindowTitle = findItem.Name;
            Binding_ItemWindowClass = findItem.Class;
            // Draws the found window's bounds onto the capture for the preview.
            Binding_PreviewImageSource = _captureImage.GetMarkedImageSource(findItem.Bounds);
        }

        void _imageClicked(ClickableControlClickParameter clickParameter)
        {
            // The click parameter carries the image's parent child collection; its first element
            // is taken as the preview image.
            var image = (UIElement)((UIElementCollection)clickParameter.AttachmentParameter)[0];
            Point p1 = clickParameter.OriginalEventArgument.GetPosition(image);
            // Scale from display to capture pixels, from width only. For example, a 1920-wide
            // capture shown 960 wide gives a rate of 2, so a click at (100, 50) maps to (200,
            // 100).
            double rate = _captureImage.GetImageSize().Width / (double)image.GetValue(FrameworkElement.ActualWidthProperty);
            // The same rate scales Y, so this holds only while the image keeps its aspect ratio.
            Point actualP = new Point(p1.X * rate, p1.Y * rate);

            Binding_SelectedLocationXStr = ((int)actualP.X).ToString();
            Binding_SelectedLocationYStr = ((int)actualP.Y).ToString();

            Binding_LocationFilteredWindows = _filteringHandleInfosByLocation(Binding_Windows, actualP);
            
            Binding_TabIndex = MainWindowViewModel.TabIndex.LocationFiltered;
        }

        /// <summary>
        /// Builds a new tree and leaves the source untouched; an empty source gives an empty
        /// collection.
        /// </summary>
        WindowHandleInfoCollection _filteringHandleInfosByLocation(WindowHandleInfoCollection source, Point location)
        {
            var newHandleInfoCollection = new WindowHandleInfoCollection();
            foreach (var item in source)
            {
                // A window whose bounds miss the point is dropped with all its children, even if a
                // child would contain the point.
                if (!item.Bounds.Contains(location))
                {
                    continue;
                }
                var newChildView = _filteringHandleInfosByLocation(item.Children, location);

                // The kept window is copied with its filtered children in place of the originals.
                var newHandleInfo = item.CreateBodyClone(newChildView);

                newHandleInfoCollection.Add(newHandleInfo);
            }
            return newHandleInfoCollection;
        }

        private void _saveFile()
        {
            // Cancel stops before any dialog or file is touched; OK continues.
            if (MessageBox.Show(@"出力されるファイルには、次の情報が含まれます。
・現在アプリケーションで表示されているウィンドウ情報
・現在アプリケーションで表示されているキャプチャイメージ
・お使いのコンピュータのOSのバージョン情報
・現在起動中のプロセス情報

続行してもよろしいですか？", "確認", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
            {
                return;
            }

            var dialog = new SaveFileDialog();
            dialog.Title = "ダンプファイルの出力";
            dialog.CheckPathExists = true;
            dialog.Filter = "Window Handle Viewer Dump File|*.whvd|すべてのファイル|*.*";

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // FileMode.Create replaces an existing file, and other readers may still open
                    // it while it is written.
                    using (var sw = File.Open(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        LoadWriter.Save(sw, this);
                    }
                }
                catch (Exception e)
                {
                    // Any error from opening or writing is shown to the user and not rethrown.
                    MessageBox.Show("保存でエラーが発生しました。\n\n" + e.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        private void _loadFile()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "ダンプファイルを開く";
            dialog.Filter = "Window Handle Viewer Dump File|*.whvd|すべてのファイル|*.*";

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    using (var sw = File.Open(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Loading writes into this view model, so the counts and date shown below
                        // are read back from its properties after the load.
                        LoadWriter.Load(sw, this);
                        
                        // Needed so the preview shows the loaded capture and not the one from
                        // before.
                        UpdatePreviewImage();

                        MessageBox.Show(
$@"次の情報をロードしました。
データ取得日時: {UpdateDateTime}
ウィンドウ情報: {Binding_Windows.Count}個
プロセス: {Binding_Processes.Count}個", "通知");
                    }
                }
                catch (Exception e)
                {
                    // Errors from opening, loading or building the preview all land here.
                    MessageBox.Show("読み込みでエラーが発生しました。\n\n" + e.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public DesktopCaptureImage GetDesktopImage()
        {
            return _captureImage;
        }

        /// <summary>
        /// Does not refresh the preview; callers must call UpdatePreviewImage afterwards, as the
        /// load path does.
        /// </summary>
        public void SetDesktopImage(DesktopCaptureImage captureImage)
        {
            _captureImage = captureImage;
        }

        public void UpdatePreviewImage()
        {
            Binding_PreviewImageSource = _captureImage.GetImageSource();
        }

        #region Bindings
        /// <summary>
        /// Each binding stores its value through the base class; the selection handler above keys
        /// on these property names.
        /// </summary>
        public WindowHandleInfoCollection Binding_Windows { get { return GetBindingValue<WindowHandleInfoCollection>(); } set { SetBindingValueQuick(value); } }
        public ICollection<ProcessHandleInfo> Binding_Processes { get { return GetBindingValue<ICollection<ProcessHandleInfo>>(); } set { SetBindingValueQuick(value); } }
        public object Binding_ProcessesSelectedItem { get { return GetBindingValue<object>(); } set { SetBindingValueQuick(value); } }
        public WindowHandleInfoCollection Binding_ProcessWindows { get { return GetBindingValue<WindowHandleInfoCollection>(); } set { SetBindingValueQuick(value); } }
        public WindowHandleInfoCollection Binding_LocationFilteredWindows { get { return GetBindingValue<WindowHandleInfoCollection>(); } set { SetBindingValueQuick(value); } }
        public int Binding_TabIndex { get { return GetBindingValue<int>(); } set { SetBindingValueQuick(value); } }
        public string Binding_SelectedLocationXStr { get { return GetBindingValue<string>(); } set { SetBindingValueQuick(value); } }
        public string Binding_SelectedLocationYStr { get { return GetBindingValue<string>(); } set { SetBindingValueQuick(value); } }
        public WindowState Binding_WindowState { get { return GetBindingValue<WindowState>(); } set { SetBindingValueQuick(value); } }
        public ImageSource Binding_PreviewImageSource { get { return GetBindingValue<ImageSource>(); } set { SetBindingValueQuick(value); } }
        public string Binding_ItemWindowHandleStr { get { return GetBindingValue<string>(); } set { SetBindingValueQuick(value); } }
        public string Binding_ItemWindowTitle { get { return GetBindingValue<string>(); } set { SetBindingValueQuick(value); } }
        public string Binding_ItemWindowClass { get { return GetBindingValue<string>(); } set { SetBindingValueQuick(value); } }
        public string Binding_SearchDepth { get { return GetBindingValue<string>(); } set { SetBindingValueQuick(value); } }
        public ICommand Command_Refresh { get { return GetBindingValue<ICommand>(); } set { SetBindingValueQuick(value); } }
        public ICommand Command_HandleItemSelect { get { return GetBindingValue<ICommand>(); } set { SetBindingValueQuick(value); } }
        public ICommand Command_ImageClick { get { return GetBindingValue<ICommand>(); } set { SetBindingValueQuick(value); } }
        public ICommand Command_SaveFile { get { return GetBindingValue<ICommand>(); } set { SetBindingValueQuick(value); } }
        public ICommand Command_LoadFile { get { return GetBindingValue<ICommand>(); } set { SetBindingValueQuick(value); } }
        #endregion
    }
}
