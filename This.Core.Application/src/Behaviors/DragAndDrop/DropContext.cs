/*
 * Carries the dragged items and the drop target's answer between the drag source, the UI drop
 * handlers and the IDropTargetHandler. Effects starts as None, so the target must set it to
 * accept. The query helpers over SourceData require every entry to match, not just some.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace This.Behaviors.DragAndDrop
{
	public class DropContext
	{
		public bool IsCanceled { get; set; }

		public List<DropContextSource> SourceData { get; set; }

		public object TargetData { get; set; }

		public DragDropEffects Effects { get; set; }

		public DragTargetType DragTarget { get; set; }

		public object ParentTargetData { get; set; }

		public string Message { get; set; }

		public DropContext()
		{
			Effects = DragDropEffects.None;
		}

		public bool HasTargetData<T>()
		{
			return TargetData is T;
		}

		/// <summary>
		/// Returns false for null or for data of the wrong type before the predicate is called.
		/// </summary>
		public bool HasTargetData<T>(System.Func<T, bool> predicate)
		{
			if (TargetData == null) return false;
			if (!HasTargetData<T>()) return false;
			return predicate((T)TargetData);
		}

		public bool HasParentTargetData<T>()
		{
			return ParentTargetData is T;
		}

		public T GetTargetData<T>()
		{
			if (TargetData == null) return default(T);
			return (T)TargetData;
		}

		/// <summary>
		/// True only when the predicate holds for every entry; an empty list gives true, since 0 ==
		/// 0.
		/// </summary>
		public bool HasData(System.Func<DropContextSource, bool> predicate)
		{
			if (SourceData == null) return false;
			var datas = from s in SourceData
						where predicate(s)
						select s.Data;
			return datas.Count() == SourceData.Count;
		}

		/// <summary>
		/// The type check runs first and rules out null entries, so the cast inside the query is
		/// only reached when every entry holds a T.
		/// </summary>
		public bool HasValidData<T>(System.Func<T, bool> predicate)
		{
			if (SourceData == null) return false;
			if (!IsDataOffType<T>()) return false;
			var datas = from s in SourceData
						let d = (T)s.Data
						where predicate(d)
						select s.Data;
			return datas.Count() == SourceData.Count;
		}

		/// <summary>
		/// Null Data entries are filtered out before counting, so any null makes the check fail.
		/// For example, three entries with one null give 2 != 3, which returns false; an empty list
		/// returns true.
		/// </summary>
		public bool IsDataOffType<T>()
		{
			if (SourceData == null) return false;

			IEnumerable<object> data =
				from s in SourceData
				where s.Data != null
				select s.Data;
			var items = data.OfType<T>().Count();

			return items == SourceData.Count;
		}

		/// <summary>
		/// Same check applied to ParentData; any entry with a null parent makes it false.
		/// </summary>
		public bool IsParentDataOffType<T>()
		{
			if (SourceData == null) return false;
			IEnumerable<object> data =
				from s in SourceData
				where s.ParentData != null
				select s.ParentData;
			var items = data.OfType<T>().Count();

			return items == SourceData.Count;
		}

		/// <summary>
		/// Unlike IsDataOffType, this silently drops non-matching and null entries, and returns
		/// null only when SourceData is null.
		/// </summary>
		public IEnumerable<T> GetDataOffType<T>()
		{
			if (SourceData == null) return null;
			IEnumerable<object> data =
				from s in SourceData
				where s.Data != null
				select s.Data;
			return data.OfType<T>();
		}

		public bool HasSingleData<T>()
		{
			if (SourceData == null) return false;
			if (SourceData.Count != 1) return false;

			var data = SourceData.First().Data;

			return data is T;
		}

		/// <summary>
		/// Returns default for a missing list, a count other than one, or null data; data of the
		/// wrong type makes the cast throw.
		/// </summary>
		public T GetSingleData<T>()
		{
			if (SourceData == null) return default(T);
			if (SourceData.Count != 1) return default(T);

			var data = SourceData.First().Data;

			if (data == null)
				return default(T);
			return (T)data;
		}
	}
}
