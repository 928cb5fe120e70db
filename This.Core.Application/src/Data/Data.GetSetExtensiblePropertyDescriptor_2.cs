/*
 * Property descriptor that stores its value on the extension itself, with a default that is either
 * fixed or computed from the origin. Reads ask the extension for its stored value and pass the
 * default as the fallback. Writes store the value and then notify the descriptor's change
 * callbacks, if it has any, with the component, name, new value and old value. Both constructors
 * create a writable descriptor that does not cache.
 */
using System;

namespace This.Data
{
	internal class GetSetExtensiblePropertyDescriptor<TComponent, TProperty> : ExtensiblePropertyDescriptor<TComponent, TProperty>
	{
		protected TProperty defaultValue;
		protected Func<TComponent, TProperty> defaultValueGetter;

		public GetSetExtensiblePropertyDescriptor(string name, TProperty defaultValue)
			: base(name,false, false)
		{
			this.defaultValue = defaultValue;
		}

		public GetSetExtensiblePropertyDescriptor(string name, Func<TComponent, TProperty> defaultValueGetter)
			: base(name, false, false)
		{
			this.defaultValueGetter = defaultValueGetter;
		}

		protected override TProperty GetValue(ObjectExtension<TComponent> extension, TComponent origin) => 
			extension.GetExtensionValue<TProperty>(this, GetDefaultValue(origin));

		protected override void SetValue(ObjectExtension<TComponent> extension, TProperty value)
		{
			ObjectExtensionDescriptor<TComponent> holder = extension.Descriptor;
			bool hasCallbacks = holder?.HasChangeCallbacks ?? false;
			TComponent component = extension.Origin;
			object oldValue = null;
			// The old value is read only when callbacks exist, and before the write. It may be the
			// default if nothing was stored.
			if (hasCallbacks)
				oldValue = GetValue(extension, component);
			extension.SetExtensionValue(this, value, true);
			if (hasCallbacks)
				holder.ChangeCallbacks.ForEach(c => c.Notify(component, Name, value, oldValue));
		}

		protected virtual TProperty GetDefaultValue(TComponent component)
		{
			// The getter wins when both are set. Only one of the two is set by each constructor,
			// so with a fixed default the getter is null.
			if (defaultValueGetter != null)
				return defaultValueGetter(component);
			return defaultValue;
		}
	}
}
