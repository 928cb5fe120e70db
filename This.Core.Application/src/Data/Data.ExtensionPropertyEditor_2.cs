/*
 * Typed wrapper around a property descriptor that reads and writes P values, either on an
 * extension directly or on an item whose extension is first looked up in a given collection. It
 * adds no state of its own beyond the descriptor.
 */
using This.Internal;

namespace This.Data
{
	internal class ExtensionPropertyEditor<T, P> : IExtensionPropertyEditor<T, P>
	{
		protected ExtensiblePropertyDescriptor propertyDescriptor;

		public ExtensionPropertyEditor(ExtensiblePropertyDescriptor propertyDescriptor)
		{
			this.propertyDescriptor = propertyDescriptor;
		}

		public bool IsReadOnly => propertyDescriptor.IsReadOnly;

		/// <summary>
		/// The cast throws if the descriptor returns a value that is not a P.
		/// </summary>
		public P GetValue(IObjectExtension extension) => (P)propertyDescriptor.GetValue(extension);

		public void SetValue(IObjectExtension extension, P value) => propertyDescriptor.SetValue(extension, value);

		public P GetValue(ObjectExtensionCollection collection, T item)
		{
			Guard.ThrowArgumentNullException(collection);
			IObjectExtension extension = collection.GetObjectExtension(item);
			// An item with no extension in the collection throws instead of returning a default,
			// and writes do the same.
			if (extension == null) 
				throw new System.IndexOutOfRangeException();
			return GetValue(extension);
		}

		public void SetValue(ObjectExtensionCollection collection, T item, P value)
		{
			Guard.ThrowArgumentNullException(collection);
			IObjectExtension extension = collection.GetObjectExtension(item);
			if (extension == null)
				throw new System.IndexOutOfRangeException();
			SetValue(extension, value);
		}
	}
}
