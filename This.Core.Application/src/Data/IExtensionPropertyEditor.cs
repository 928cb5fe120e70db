/*
 * Reads and writes an extension property, either through an extension object or through an item
 * looked up within a collection.
 */
namespace This.Data
{
	#region Extension editing

	public interface IExtensionPropertyEditor<T, P>
	{
		void SetValue(IObjectExtension extension, P value);

		P GetValue(IObjectExtension extension);

		bool IsReadOnly { get; }

		void SetValue(ObjectExtensionCollection collection, T item, P value);

		P GetValue(ObjectExtensionCollection collection, T item);
	}
	#endregion
}
