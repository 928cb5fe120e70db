/*
 * Where a drop lands relative to the hovered item, and the callbacks that DragDropManager calls on
 * drop targets.
 */
namespace This.Behaviors.DragAndDrop
{
	public enum DragTargetType
	{
		None,
		Self,
		Above,
		Below
	}

	public interface IDropTargetHandler
	{
		/// <summary>
		/// Called on every drag enter and drag over; setting Effects to exactly Move or Copy marks
		/// the drop as accepted.
		/// </summary>
		void DragOver(DropContext context);

		void Drop(DropContext context);
	}
}
