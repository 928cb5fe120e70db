/*
 * Wraps a predicate over extensions. Subclasses use the protected constructor and override Filter;
 * without a delegate, the base Filter returns false.
 */
using System;
using This.Internal;

namespace This.Data
{
	internal class FilterOperator
	{
		private Func<IObjectExtension, bool> filter;

		protected FilterOperator()
		{
		}

		public FilterOperator(Func<IObjectExtension, bool> filter)
		{
			Guard.ThrowArgumentNullException(filter);
			this.filter = filter;
		}

		public virtual bool Filter(IObjectExtension extension)
		{
			if (filter != null)
				return filter(extension);
			return false;
		}
	}
}
