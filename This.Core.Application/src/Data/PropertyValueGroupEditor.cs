using System.Collections.Generic;
using System.Linq;

namespace This.Data
{
    /// <summary>
    /// Editor for change the property values.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="P"></typeparam>
    internal abstract class PropertyValueGroupEditor<T,P>: IPropertyValueGroupEditor<T,P>
    {
        /// <summary>
        /// Create an editor.
        /// </summary>
        /// <param name="collection">Extensions.</param>
        public PropertyValueGroupEditor(ObjectExtensionCollection collection)
        {
            this.collection = collection;
        }
        /// <summary>
        /// Target extension collection.
        /// </summary>
        protected ObjectExtensionCollection collection;



        /// <inheritdoc/>
        public abstract IEnumerable<T> Items { get; }


        /// <inheritdoc/>
        public ObjectExtensionCollection Collection { get { return collection; } }

        /// <inheritdoc/>
        public abstract IEnumerable<IObjectExtension> ExtendedItems { get; }

        /// <summary>
        /// Called for get item property descriptor.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        protected abstract ExtensiblePropertyDescriptor GetDescriptor(IObjectExtension extension);


        /// <summary>
        /// Called for get value.
        /// </summary>
        /// <param name="extension"></param>
        /// <returns></returns>
        protected virtual P OnGetValue(IObjectExtension extension)
        {
            // The descriptor's value is cast to P, so a descriptor of another type throws
            // InvalidCastException.
            return (P)GetDescriptor(extension).GetValue(extension);
        }

        /// <summary>
        /// Called for set value.
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="value"></param>
        protected virtual void OnSetValue(IObjectExtension extension, P value)
        {
            GetDescriptor(extension).SetValue(extension, value);

        }

        /// <summary>
        /// Called for set value.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="value"></param>
        protected virtual void OnSetValue(IEnumerable<IObjectExtension> items, P value)
        {
            //copy for skip the case of when when changed, this method will immediately finished.
            if (items == null) return;
            // A copy is taken first, so setting a value that changes the source collection does
            // not break the enumeration.
            foreach (var item in items.ToList())
                SetValue(item, value);
        }


        /// <inheritdoc/>
        public P GetValue(T item)
        {
            // This overload does not check for null, unlike SetValue(T, P), so an item that is not
            // in the collection passes a null extension on.
            IObjectExtension extension = collection.GetObjectExtension(item);

            return OnGetValue(extension);
        }

        /// <inheritdoc/>
        public P GetValue(IObjectExtension item)
        {

            return OnGetValue(item);
        }

        /// <inheritdoc/>
        public void SetValue(T item, P value)
        {
            IObjectExtension extension = collection.GetObjectExtension(item);
            if (extension != null)
                OnSetValue(extension, value);
        }

        /// <inheritdoc/>
        public void SetValue(IObjectExtension item, P value)
        {
            OnSetValue(item, value);
        }

        /// <inheritdoc/>
        public void SetValue(IEnumerable<T> items, P value)
        {
            if (items == null) return;
            // Items with no extension in the collection are skipped without error.
            IEnumerable<IObjectExtension> extensions = items.Select(i => collection.GetObjectExtension(i)).Where(i => i != null);
            SetValue(extensions, value);
        }

        /// <inheritdoc/>
        public void SetValue(IEnumerable<IObjectExtension> items, P value)
        {
            OnSetValue(items, value);
        }

        /// <inheritdoc/>
        public void SetValue(P value)
        {
            SetValue(ExtendedItems, value);
        }
    }

}
