using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace This.ViewModels
{
    /// <summary>
    /// A base class for models that provide change notification.
    /// </summary>
    [Serializable()]
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets the property and notifies listeners.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="value">The value.</param>
        /// <param name="property">Reference to a property with both getter and setter.</param>
        /// <param name="propertyName">Name of the property used to notify listeners.</param>
        protected void SetProperty<T>(T value, out T property, string propertyName)
        {
            // The value is stored and PropertyChanged is raised even when it equals the old value.
            property = value;

            RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Sets the property and notifies listeners.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="value">The value.</param>
        /// <param name="property">Reference to a property with both getter and setter.</param>
        /// <param name="propertyExpression">Expression tree containing the property name.</param>
        protected void SetProperty<T>(T value, out T property, Expression<Func<T>> propertyExpression)
        {
            property = value;

            this.RaisePropertyChanged(propertyExpression);
        }

        /// <summary>
        /// Notifies listeners that a property value has changed.
        /// </summary>
        /// <param name="propertyName">Name of the property used to notify listeners.</param>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            // Reading the event into a local first keeps a handler that unsubscribes on another
            // thread from nulling it between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            // A null array is rejected, but an empty one raises nothing.
            if (propertyNames == null) throw new ArgumentNullException("propertyNames");

            foreach (var name in propertyNames)
                RaisePropertyChanged(name);
        }

        /// <summary>
        /// Notifies listeners that a property value has changed.
        /// </summary>
        /// <typeparam name="T"> Type of the property.</typeparam>
        /// <param name="propertyExpression">Expression tree containing the property name.</param>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // This returns early before extracting the name from the expression, so the extraction
            // cost is only paid when someone is listening.
            if (PropertyChanged == null) return;
            string propertyName = Internal.PropertySupport.ExtractPropertyName(propertyExpression);
            RaisePropertyChanged(propertyName);
        }

        public bool HasPropertyChangedHandler
        {
            get
            {
                return this.PropertyChanged != null;
            }
        }
    }
}
