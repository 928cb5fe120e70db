/*
 * Callbacks an item gets when it is added to or removed from a collection, with flags for new and
 * deleted items.
 */
namespace This.Data
{
	public interface INotifyItemInCollection
	{
		void Removing(object collection, bool deleted);

		void Adding(object collection, bool newItem);
	}
}
