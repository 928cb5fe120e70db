using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace This.Data
{
	/// <summary>
	/// Read-only descriptor whose value is a child ObjectExtensionCollection over the items the
	/// getter returns, wrapped by the descriptors added through ExtendsWith or, failing those, by
	/// the parent collections' ones. The collection is built once per extension and cached until
	/// the property is refreshed; a null list gives no collection.
	/// </summary>
	internal class CollectionExtensiblePropertyDescriptor<TComponent, TProperty> : ExtensiblePropertyDescriptor<TComponent, ObjectExtensionCollection>, ICollectionExtensiblePropertyDescriptor
		where TProperty : IEnumerable<object>
	{
		private Func<IObjectExtension<TComponent>, TComponent, TProperty> getter;
		private List<IObjectExtensionDescriptorInternal> descriptors = new List<IObjectExtensionDescriptorInternal>();

		public CollectionExtensiblePropertyDescriptor(string name, Func<IObjectExtension<TComponent>, TComponent, TProperty> getter)
			: base(name, true, true)
		{
			this.getter = getter;
		}

		public CollectionExtensiblePropertyDescriptor(string name, Func<TComponent, TProperty> getter)
			: this(name, (extension, origin) => getter(origin))
		{
		}

		/// <summary>
		/// Reads the origin's property of the same name.
		/// </summary>
		public CollectionExtensiblePropertyDescriptor(string name)
			: this(name, origin => (TProperty)TypeDescriptor.GetProperties(typeof(TComponent))[name].GetValue(origin))
		{
		}

		public void AddDescriptor(IObjectExtensionDescriptorInternal descriptor)
		{
			descriptors.Add(descriptor);
		}

		protected override ObjectExtensionCollection GetValue(ObjectExtension<TComponent> extension, TComponent origin)
		{
			if (extension.HasExtensionValue(this))
				return extension.GetExtensionValue<ObjectExtensionCollection>(this, null);

			ObjectExtensionCollection collection = null;
			var items = getter(extension, origin);
			if (items != null)
			{
				collection = new ObjectExtensionCollection(extension, extension.Collection);
				descriptors.ForEach(collection.SetDescriptor);
				collection.ItemsSource = items;
			}
			extension.SetExtensionValue(this, collection, false);
			return collection;
		}

		protected override void SetValue(ObjectExtension<TComponent> extension, ObjectExtensionCollection value)
		{
			throw new NotSupportedException();
		}

		public IEnumerable<IObjectExtension> GetChildren(IObjectExtension component) => GetCollection(component);

		public ObjectExtensionCollection GetCollection(IObjectExtension component) => (ObjectExtensionCollection)GetValue(component);
	}
}
