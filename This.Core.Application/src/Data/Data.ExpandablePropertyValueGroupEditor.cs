/*
 * Tracks expanded or collapsed state for items in a hierarchy by writing a boolean per object
 * extension. Expanding walks from an extension up through GetParent to the root and sets every
 * node on that chain to true, parents first. ExpandAscendants does the same but leaves the
 * starting node untouched. Overloads that take an item look up its extension in the shared
 * collection and skip items that have none; overloads that take a sequence do nothing when it is
 * null. Reads and writes go through the expandable operator that each extension returns. Items and
 * ExtendedItems come from the operator given to the constructor.
 */
using System.Collections.Generic;

namespace This.Data
{
	internal class ExpandablePropertyValueGroupEditor<T> : PropertyValueGroupEditor<T, bool>, IExpandEditor<T>
	{
		private ExpandableOperator<T> expandableOperator;

		public ExpandablePropertyValueGroupEditor(ExpandableOperator<T> notify, ObjectExtensionCollection collection)
			: base(collection)
		{
			this.expandableOperator = notify;
		}

		/// <summary>
		/// Only the items the operator reports as expanded are listed, not every item in the
		/// collection.
		/// </summary>
		public override IEnumerable<T> Items => expandableOperator.ExpandedItems;

		public override IEnumerable<IObjectExtension> ExtendedItems => expandableOperator.ExpandedExtendedItems;

		public virtual void Expand(IEnumerable<T> items)
		{
			if (items == null) return;
			foreach (T item in items)
				Expand(item);
		}

		public virtual void ExpandAscendants(IEnumerable<T> items)
		{
			if (items == null) return;
			foreach (T item in items)
				ExpandAscendants(item);
		}

		public virtual void Expand(IEnumerable<IObjectExtension> extensions)
		{
			if (extensions == null) return;
			foreach (IObjectExtension extension in extensions)
				Expand(extension);
		}

		public virtual void ExpandAscendants(IEnumerable<IObjectExtension> extensions)
		{
			if (extensions == null) return;
			foreach (IObjectExtension extension in extensions)
				ExpandAscendants(extension);
		}

		public virtual void Expand(T item)
		{
			IObjectExtension extension = collection.GetObjectExtension(item);
			if(extension != null)
				Expand(extension);
		}

		public virtual void ExpandAscendants(T item)
		{
			IObjectExtension extension = collection.GetObjectExtension(item);
			if (extension != null) 
				ExpandAscendants(extension);
		}

		public virtual void Expand(IObjectExtension extension)
		{
			List<IObjectExtension> list = GetParentTree(extension);
			// GetParentTree lists the node first and the root last, so reversing sets ancestors
			// before descendants. For C under B under A, the list [C,B,A] becomes [A,B,C].
			list.Reverse();
			foreach (var e in list)
				SetValue(e, true);
		}

		public virtual void ExpandAscendants(IObjectExtension extension)
		{
			List<IObjectExtension> list = GetParentTree(extension);
			list.Reverse();
			// After the reverse, the starting node is last, so removing it leaves only its
			// ancestors: [A,B,C] sets A and B. The count check covers a null extension, which
			// yields an empty list.
			if(list.Count > 0)
				list.RemoveAt(list.Count - 1);
			foreach (var e in list)
				SetValue(e, true);
		}

		public virtual void Collapse(IEnumerable<T> items) => SetValue(items, false);

		public virtual void Collapse(IEnumerable<IObjectExtension> extensions) => SetValue(extensions, false);

		public virtual void Collapse(T item) => SetValue(item, false);

		public virtual void Collapse(IObjectExtension extensions) => SetValue(extensions, false);

		protected override void OnSetValue(IObjectExtension extension, bool value)
		{
			IObjectExtensionInternal extensionInternal = extension as IObjectExtensionInternal;
			ExpandableOperator expandableOperator = extensionInternal.GetExpandableOperator();
			// An extension with no expandable operator ignores the write.
			if (expandableOperator != null)
				expandableOperator.SetState(extension, value, true);
		}

		protected override bool OnGetValue(IObjectExtension extension)
		{
			IObjectExtensionInternal extensionInternal = extension as IObjectExtensionInternal;
			ExpandableOperator expandableOperator = extensionInternal.GetExpandableOperator();
			// An extension with no operator always reads as collapsed.
			if (expandableOperator == null) return false;
			return expandableOperator.GetState(extension);
		}

		protected override ExtensiblePropertyDescriptor GetDescriptor(IObjectExtension extension) => null;

		private List<IObjectExtension> GetParentTree(IObjectExtension item)
		{
			List<IObjectExtension> tree = new List<IObjectExtension>();
			// Follows GetParent until it returns null; a null start gives an empty list.
			for (var e = item; e != null; e = e.GetParent())
			{
				tree.Add(e);
			}
			return tree;
		}
	}
}
