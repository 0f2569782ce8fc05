using System;
using System.Windows.Input;

namespace LocusCommon.Windows.ViewModels {
    /// <summary>
    /// A command that can always execute and runs the given action with the command's parameter.
    /// </summary>
    public class DelegateCommand : ICommand {
        private Action<object> _execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public DelegateCommand(Action<object> execute) {
            _execute = execute;
        }

        public bool CanExecute(object parameter) {
            return true;
        }

        public void Execute(object parameter) {
            _execute(parameter);
        }
    }
}
