using System;
using This.Internal;

namespace This.Data
{
	/// <summary>
	/// Holds exactly one of three predicate forms, chosen by constructor; the source item or
	/// extension is cast to T, so a mismatched type throws.
	/// </summary>
	internal class FilterOperator<T> : FilterOperator
	{
		private Func<IObjectExtension, T, bool> filter;
		private Func<T, bool> filter2;
		private Func<IObjectExtension<T>, bool> filter3;

		public FilterOperator(Func<IObjectExtension, T, bool> filter)
		{
			Guard.ThrowArgumentNullException(filter);
			this.filter = filter;
		}

		public FilterOperator(Func<IObjectExtension<T>, bool> filter)
		{
			Guard.ThrowArgumentNullException(filter);
			this.filter3 = filter;
		}

		public FilterOperator(Func<T, bool> filter)
		{
			Guard.ThrowArgumentNullException(filter);
			this.filter2 = filter;
		}

		public override bool Filter(IObjectExtension extension)
		{
			if (filter != null)
				return filter(extension, (T)extension.GetSourceItem());
			else if (filter2 != null)
				return filter2((T)extension.GetSourceItem());
			else if (filter3 != null)
				return filter3((IObjectExtension<T>)extension);
			return false;
		}
	}
}
