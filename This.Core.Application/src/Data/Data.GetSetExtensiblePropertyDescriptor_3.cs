/*
 * Property descriptor backed by getter and setter delegates bound to a fixed element value. Reads
 * call getter(origin, element) and pass the result as the fallback for the value stored on the
 * extension. Writes push the value to the origin through the setter, store it on the extension,
 * and then notify any change callbacks.
 */
using System;

namespace This.Data
{
	internal class GetSetExtensiblePropertyDescriptor<TComponent, TProperty, TElement> : ExtensiblePropertyDescriptor<TComponent, TProperty>
	{
		private TElement element;
		protected Func<TComponent, TElement, TProperty> getter;
		private Action<TComponent, TElement, TProperty> setter;

		public GetSetExtensiblePropertyDescriptor(string name, TElement element, Func<TComponent, TElement, TProperty> getter, Action<TComponent, TElement, TProperty> setter)
			: base(name, setter == null, false)
		{
			this.element = element;
			this.getter = getter;
			this.setter = setter;
		}

		protected override TProperty GetValue(ObjectExtension<TComponent> extension, TComponent origin) => 
			extension.GetExtensionValue<TProperty>(this, getter(origin, element));

		protected override void SetValue(ObjectExtension<TComponent> extension, TProperty value)
		{
			if (setter != null)
			{
				var holder = extension.Descriptor;
				bool hasCallbacks = holder?.HasChangeCallbacks ?? false;
				TComponent component = extension.Origin;
				object oldValue = null;
				if (hasCallbacks)
					oldValue = GetValue(extension, component);

				// The origin is updated first and the extension's stored copy second. Reads then
				// return the stored copy rather than calling the getter.
				setter(extension.Origin, element, value);
				extension.SetExtensionValue(this, value, true);

				if (hasCallbacks)
					holder.ChangeCallbacks.ForEach(c => c.Notify(component, Name, value, oldValue));
			}
		}
	}
}
