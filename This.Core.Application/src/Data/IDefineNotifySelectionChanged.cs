/*
 * Fluent setup for selection tracking on T, with several auto-select variants; each returns the
 * same interface so calls can be chained, and Editor ends the chain.
 */
using System;

namespace This.Data
{
	#region Notify Selection

	public interface IDefineNotifySelectionChanged<T>
	{
		IDefineNotifySelectionChanged<T> AutoSelectFirst();

		IDefineNotifySelectionChanged<T> AutoSelectFirst(Func<T, bool> predicate);

		IDefineNotifySelectionChanged<T> AutoSelectFirst<ItemType>();

		IDefineNotifySelectionChanged<T> AutoSelect(Func<T, bool> predicate);

		ISelectEditor<T> Editor();
	}

	#endregion
}
