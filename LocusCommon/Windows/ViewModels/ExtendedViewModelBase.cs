using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LocusCommon.Windows.ViewModels {
    /// <summary>
    /// View model base that keeps each binding's value under the name of the property that reads
    /// or writes it.
    /// </summary>
    public class ExtendedViewModelBase : INotifyPropertyChanged {
        private Dictionary<string, object> _bindingValues = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the value last set under the calling property's name, or default(T) where none was.
        /// </summary>
        protected T GetBindingValue<T>([CallerMemberName] string propertyName = null) {
            object value;
            return _bindingValues.TryGetValue(propertyName, out value) ? (T)value : default(T);
        }

        /// <summary>
        /// Stores the value under the calling property's name and raises PropertyChanged for it.
        /// </summary>
        protected void SetBindingValueQuick<T>(T value, [CallerMemberName] string propertyName = null) {
            _bindingValues[propertyName] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
