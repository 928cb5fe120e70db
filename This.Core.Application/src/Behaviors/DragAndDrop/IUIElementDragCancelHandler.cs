/*
 * Optional extra for drag handlers; DragDropManager calls it when DoDragDrop returns None.
 */
using System.Windows;

namespace This.Behaviors.DragAndDrop
{
	public interface IUIElementDragCancelHandler
	{
		void CancelDragDrop(FrameworkElement dragElement, DropContext dragContext);
	}
}
