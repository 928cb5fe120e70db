/*
 * Base for notifying objects whose key is set only at construction.
 */
using This.ViewModels;

namespace This.Modularity
{
	public class UseCaseObject : NotificationObject
	{
		public UseCaseObject(object key)
		{
			Key = key;
		}

		public object Key { get; private set; }
	}
}
