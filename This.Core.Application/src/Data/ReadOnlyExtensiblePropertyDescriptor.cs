using System;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// <see cref="ExtensiblePropertyDescriptor{TComponent, TProperty}"/> for use get, set and reset to a readonly or writeonly property.
    /// </summary>
    /// <typeparam name="TComponent"></typeparam>
    /// <typeparam name="TProperty"></typeparam>
    internal class ReadOnlyExtensiblePropertyDescriptor<TComponent, TProperty> : ExtensiblePropertyDescriptor<TComponent, TProperty>
    {

        private Func<TComponent, TProperty> getValueAction;
        private Func<IObjectExtension<TComponent>, TComponent, TProperty> getValueActionExtension;

        /// <summary>
        /// Create the instance of <see cref="ReadOnlyExtensiblePropertyDescriptor{TComponent, TProperty}"/>.
        /// </summary>
        /// <param name="name">Name of property</param>
        /// <param name="getter">Get method</param>
        /// <param name="cacheValue">whether cache property.</param>
        public ReadOnlyExtensiblePropertyDescriptor(string name, Func<TComponent, TProperty> getter, bool cacheValue) : base(name, true, cacheValue)
        {
            Guard.ThrowArgumentNullException(getter);
            getValueAction = getter;
        }

        /// <summary>
        /// Create the instance of <see cref="ReadOnlyExtensiblePropertyDescriptor{TComponent, TProperty}"/>.
        /// </summary>
        /// <param name="name">Name of property</param>
        /// <param name="getValueActionExtension">Get method</param>
        /// <param name="cacheValue">whether cache property.</param>
        public ReadOnlyExtensiblePropertyDescriptor(string name, Func<IObjectExtension<TComponent>,TComponent, TProperty> getValueActionExtension, bool cacheValue) : base(name, true, cacheValue)
        {
            Guard.ThrowArgumentNullException(getValueActionExtension);
            this.getValueActionExtension = getValueActionExtension;
        }

        /// <summary>
        /// Throw exception when try to call this method.
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="value"></param>
        protected override void SetValue(ObjectExtension<TComponent> extension, TProperty value)
        {
            throw new NotSupportedException();
        }


        /// <inheritdoc />
        protected override TProperty GetValue(ObjectExtension<TComponent> extension, TComponent origin)
        {
            // Without caching, the getter runs on every read; with caching, the first result is
            // stored in the extension and returned from then on.
            if (!CacheValue) return GetValueInternal(extension,origin);
            TProperty value = default(TProperty);
            //cache if not expect
            if (!extension.HasExtensionValue(this))
            {
                value = GetValueInternal(extension,origin);
                // The final false argument is passed to SetExtensionValue together with the cached
                // value.
                extension.SetExtensionValue(this, value, false);
            }
            else
                value = extension.GetExtensionValue(this, value);

            return value;
        }


        private TProperty GetValueInternal(ObjectExtension<TComponent> extension,TComponent origin)
        { 
            // Exactly one getter is set, depending on which constructor was used.
            if(getValueAction!=null)
                return getValueAction(origin);
            else
                return getValueActionExtension(extension,origin);


        }
    }
}
