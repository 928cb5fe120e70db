using System;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// A property changed event handler.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="P"></typeparam>
    public class PropertyNotifyChange<T,P> : IPropertyNotifyChange
    {
        private Action<T, P,P> callback;
        private Action<T, string, P, P> callbackWithName;
        /// <summary>
        /// Create new instance of event handler.
        /// </summary>
        /// <param name="callback"></param>
        public PropertyNotifyChange(Action<T, P,P> callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Create new instance of event handler.
        /// </summary>
        /// <param name="callback"></param>
        public PropertyNotifyChange(Action<T, string, P, P> callback)
        {
            this.callbackWithName = callback;
        }

        /// <inheritdoc />
        public void Notify(object item, string propertyName, object valueNew, object valueOld)
        {
            // Whichever delegate was given is invoked; a value that does not match P throws
            // InvalidCastException.
            callback?.Invoke((T)item, (P)valueNew, (P)valueOld);
            callbackWithName?.Invoke((T)item, propertyName,(P)valueNew, (P)valueOld);
        }
    }
}
