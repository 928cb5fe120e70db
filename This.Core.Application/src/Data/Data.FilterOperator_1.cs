/*
 * Typed filter built from one of three predicate forms, each constructor setting exactly one of
 * them. Filter tests them in a fixed order: extension with source item, source item alone, then
 * typed extension.
 */
using System;
using This.Internal;

namespace This.Data
{
	internal class FilterOperator<T> : FilterOperator
	{
		private Func<IObjectExtension, T, bool> filter;
		private Func<T, bool> itemFilter;
		private Func<IObjectExtension<T>, bool> extensionFilter;

		public FilterOperator(Func<IObjectExtension, T, bool> filter)
		{
			Guard.ThrowArgumentNullException(filter);
			this.filter = filter;
		}

		public FilterOperator(Func<IObjectExtension<T>, bool> filter)
		{
			Guard.ThrowArgumentNullException(filter);
			this.extensionFilter = filter;
		}

		public FilterOperator(Func<T, bool> filter)
		{
			Guard.ThrowArgumentNullException(filter);
			this.itemFilter = filter;
		}

		public override bool Filter(IObjectExtension extension)
		{
			if (filter != null)
				return filter(extension, (T)extension.GetSourceItem());
			else if (itemFilter != null)
				return itemFilter((T)extension.GetSourceItem());
			else if (extensionFilter != null)
				return extensionFilter((IObjectExtension<T>)extension);
			return false;
		}
	}
}
