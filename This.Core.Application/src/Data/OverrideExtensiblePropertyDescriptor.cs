using System;


namespace This.Data
{
    /// <summary>
    /// <see cref="ExtensiblePropertyDescriptor{TComponent, TProperty}"/> for use custom get and set method as property value.
    /// <para> storage value in <see cref="IObjectExtension"/></para>
    /// </summary>
    /// <typeparam name="TComponent"></typeparam>
    /// <typeparam name="TPropertyOrigin"></typeparam>
    /// <typeparam name="TPropertyNew"></typeparam>
    internal class OverrideExtensiblePropertyDescriptor<TComponent, TPropertyOrigin,TPropertyNew> : GetSetExtensiblePropertyDescriptor<TComponent, TPropertyNew> , IOverrideExtensiblePropertyDescriptor
    {

        private Func<TComponent, TPropertyNew> getAction;
        private Action<TPropertyNew> setAction;

        /// <summary>
        /// use a default value storage as getting value.
        /// </summary>
        /// <param name="name">Name of property</param>
        /// <param name="defaultValue"></param>
        public OverrideExtensiblePropertyDescriptor(string name,TPropertyNew defaultValue) : base(name, defaultValue)
        {

        }


        /// <summary>
        /// Create an instance of <see cref="OverrideExtensiblePropertyDescriptor{TComponent, TPropertyOrigin, TPropertyNew}"/>.
        /// </summary>
        /// <param name="name">Name of property</param>
        /// <param name="getAction"></param>
        /// <param name="setAction"></param>
        public OverrideExtensiblePropertyDescriptor(string name, Func<TComponent, TPropertyNew> getAction, Action<TPropertyNew> setAction) :base(name,default(TPropertyNew))
        {
            this.getAction = getAction;
            this.setAction = setAction;
        }

        /// <inheritdoc />
        public override bool IsReadOnly
        {
            get
            {
                // Once either delegate is given, writability depends only on whether a setter
                // exists.
                if (getAction != null || setAction != null)
                    return setAction == null;
                return base.IsReadOnly;
            }
        }
         
        /// <inheritdoc />
        protected override TPropertyNew GetValue(ObjectExtension<TComponent> extension, TComponent origin)
        {
            // With a getter, reads always come from the origin and ignore the value stored in the
            // extension.
            if (getAction != null) return getAction(origin);
            return base.GetValue(extension, origin);
        }

        /// <inheritdoc />
        protected override void SetValue(ObjectExtension<TComponent> extension, TPropertyNew value)
        {
            if (setAction != null)
            {
                // The setter is called with the value only, not the component; PropertyChanged is
                // raised here, and the base SetValue below stores the value as well.
                setAction(value);
                extension.RaisePropertyChanged(Name);
            }
            base.SetValue(extension, value);
        }

    }
}
