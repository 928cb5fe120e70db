/*
 * Observable list of IObjectExtension nodes that carries the ObjectExtensionCollection it was
 * constructed with, read-only to outside callers.
 */
using System.Collections.ObjectModel;

namespace This.Data
{
    public class TreeNodeCollection : ObservableCollection<IObjectExtension>
    {
        public ObjectExtensionCollection Collection { get; private set; }

        public TreeNodeCollection(ObjectExtensionCollection collection)
        {
            Collection = collection;
        }
    }
}
