/*
 * Lets a drag source build its own DropContext; setting IsCanceled stops the drag before it
 * starts.
 */
using System.Windows;
using System.Windows.Input;

namespace This.Behaviors.DragAndDrop
{
	public interface IUIElementDragHandler
	{
		DropContext GetDragData(FrameworkElement dragElement, MouseEventArgs mouseEventArgs);
	}
}
