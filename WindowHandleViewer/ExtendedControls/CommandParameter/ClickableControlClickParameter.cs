/*
 * Carries the mouse event that triggered a ClickableGrid click and the grid's
 * CommandAttachmentParameter value into the command as a single object.
 */
using System.Windows.Input;

namespace WindowHandleViewer.ExtendedControls.CommandParameter {
    public class ClickableControlClickParameter {
        private MouseButtonEventArgs _originalEventArgument;
        private object _attachmentParameter;

        public MouseButtonEventArgs OriginalEventArgument { get { return _originalEventArgument; } set { _originalEventArgument = value; } }
        public object AttachmentParameter { get { return _attachmentParameter; } set { _attachmentParameter = value; } }
    }
}
