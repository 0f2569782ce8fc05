/*
 * Makes a Grid invoke a bindable command when the left mouse button is pressed on it. Two
 * dependency properties hold the command and an arbitrary extra value. The constructor subscribes
 * the handler, which packs the mouse event arguments and that extra value into one parameter
 * object, asks the command whether it can run with it, and then executes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowHandleViewer.ExtendedControls.CommandParameter;

namespace WindowHandleViewer.ExtendedControls {
    public class ClickableGrid : Grid {
        public static readonly DependencyProperty ClickCommandProperty =
            DependencyProperty.Register("ClickCommand",
                                        typeof(ICommand),
                                        typeof(ClickableGrid),
                                        new PropertyMetadata(null));

        public static readonly DependencyProperty CommandAttachmentParameterProperty =
            DependencyProperty.Register("CommandAttachmentParameter",
                                        typeof(object),
                                        typeof(ClickableGrid),
                                        new PropertyMetadata(null));

        public ICommand ClickCommand {
            get {
                return (ICommand)GetValue(ClickCommandProperty);
            }
            set {
                SetValue(ClickCommandProperty, value);
            }
        }
        public object CommandAttachmentParameter {
            get {
                return GetValue(CommandAttachmentParameterProperty);
            }
            set {
                SetValue(CommandAttachmentParameterProperty, value);
            }
        }

        public ClickableGrid() {
            MouseLeftButtonDown += new MouseButtonEventHandler(ClickableGrid_MouseLeftButtonDown);
        }

        private void ClickableGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            var param = new ClickableControlClickParameter();
            param.OriginalEventArgument = e;
            param.AttachmentParameter = CommandAttachmentParameter;

            // The same parameter object goes to CanExecute and Execute. A null command or a
            // refusal ends the click silently, and e.Handled is left unset, so the event keeps
            // routing to other handlers.
            if (ClickCommand == null || !ClickCommand.CanExecute(param)) {
                return;
            }

            ClickCommand.Execute(param);
        }
    }
}
