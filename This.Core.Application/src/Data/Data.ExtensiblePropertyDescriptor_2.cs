/*
 * Binds a typed extension property to the untyped PropertyDescriptor API. Each untyped call casts
 * the component to ObjectExtension<TComponent>, takes its Origin for reads, and forwards to the
 * abstract typed GetValue or SetValue that subclasses implement. Reset does nothing and is
 * reported as unavailable, and values are never marked for serialization.
 */
using System;

namespace This.Data
{
	internal abstract class ExtensiblePropertyDescriptor<TComponent, TProperty> : ExtensiblePropertyDescriptor
	{
		private bool isReadOnly;

		public ExtensiblePropertyDescriptor(string name, bool isReadOnly, bool cacheValue)
			: base(name, cacheValue)
		{
			this.isReadOnly = isReadOnly;
		}

		protected abstract TProperty GetValue(ObjectExtension<TComponent> extension, TComponent origin);

		protected abstract void SetValue(ObjectExtension<TComponent> extension, TProperty value);

		public override Type ComponentType => typeof(ObjectExtension<TComponent>);

		public override bool IsReadOnly => isReadOnly;

		public override Type PropertyType => typeof(TProperty);

		public override bool CanResetValue(object component) => false;

		public override object GetValue(object component) => GetValue((ObjectExtension<TComponent>)component, GetOrigin(component));

		public override void ResetValue(object component)
		{
		}

		public override void SetValue(object component, object value)
		{
			// The read-only check runs before any cast, so a read-only descriptor throws
			// NotSupportedException even for a component of the wrong type.
			if (IsReadOnly)
				throw new NotSupportedException();

			// A component that is not ObjectExtension<TComponent>, or a value that is not
			// TProperty, throws InvalidCastException. A null value for a value-type TProperty
			// throws NullReferenceException.
			SetValue((ObjectExtension<TComponent>)component, (TProperty)value);
		}

		public override bool ShouldSerializeValue(object component) => false;

		private TComponent GetOrigin(object extension)
		{
			ObjectExtension<TComponent> e = (ObjectExtension<TComponent>)extension;
			return e.Origin;
		}
	}
}
