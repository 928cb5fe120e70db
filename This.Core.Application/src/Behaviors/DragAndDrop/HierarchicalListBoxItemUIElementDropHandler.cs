/*
 * Fills a DropContext for list box items that show tree-shaped extension objects. While hovering,
 * it auto-scrolls and expands an item once the pointer has rested on it for over a second, if an
 * ancestor allows auto-expand. On the final drop below an expanded item, the drop is moved to
 * above that item's first child. Items without an IObjectExtension use the base handler.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using This.Data;

namespace This.Behaviors.DragAndDrop
{
	public class HierarchicalListBoxItemUIElementDropHandler : DefaultListBoxItemUIElementDropHandler
	{
		/// <summary>
		/// The hovered item and the start of that hover are kept per handler instance, across
		/// DragOver calls.
		/// </summary>
		private IObjectExtensionInternal target;
		private DateTime? targetHoverStart;

		public override void FillContext(FrameworkElement dropElement, DragEventArgs e, DropContext context, bool finalDrop)
		{
			var item = (ListBoxItem)dropElement;
			var listBox = (ListBox)ItemsControl.ItemsControlFromItemContainer(item);
			var extension = item.DataContext as IObjectExtensionInternal;
			var operatorExpandable = extension?.GetExpandableOperator();
			if (!finalDrop)
			{
				AutoScrollOnDrag(listBox, e);
				if (extension != null && operatorExpandable != null)
				{
					// For example, if a hover started at t, a DragOver at t+1.2s expands the item
					// and clears the timer.
					if (DragDropManager.GetAncestorsAllowAutoExpand(e.OriginalSource as DependencyObject)
						&& target == extension
						&& targetHoverStart != null
						&& DateTime.Now - targetHoverStart > TimeSpan.FromSeconds(1))
					{
						operatorExpandable.SetState(extension, true, true);
						targetHoverStart = null;
					}
					// The timer restarts on a new item and right after an expansion, because the
					// start time was cleared.
					if (target != extension || targetHoverStart == null)
					{
						target = extension;
						targetHoverStart = DateTime.Now;
					}
				}
			}
			var extensionItem = item.DataContext as IObjectExtension;
			if (extensionItem != null)
			{
				context.DragTarget = GetTargetType(dropElement, e, item);
				context.TargetData = item.DataContext;
				var expended = extensionItem.GetChildren().Any() && operatorExpandable != null && operatorExpandable.GetState(extensionItem);
				var level = extensionItem.TreeLevel;
				// For a final drop below an expanded item, the item becomes the parent and the
				// drop lands above its first child, which makes the dragged data the new first
				// child.
				var emb = context.DragTarget == DragTargetType.Below && expended && finalDrop;
				if (emb)
				{
					context.ParentTargetData = extensionItem;
					context.TargetData = extensionItem.GetChildren().FirstOrDefault();
					context.DragTarget = DragTargetType.Above;
				}
				else
					context.ParentTargetData = level == 0 ? listBox.DataContext : extensionItem.GetParent();
			}
			else
			{
				base.FillContext(item, e, context, finalDrop);
			}
		}
	}
}
