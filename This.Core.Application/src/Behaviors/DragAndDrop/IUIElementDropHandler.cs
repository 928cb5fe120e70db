/*
 * Lets a drop target add position details to a DropContext while hovering and, with finalDrop
 * true, at the drop itself.
 */
using System.Windows;

namespace This.Behaviors.DragAndDrop
{
	public interface IUIElementDropHandler
    {
		void FillContext(FrameworkElement dropElement, DragEventArgs e, DropContext context, bool finalDrop);
	}
}
