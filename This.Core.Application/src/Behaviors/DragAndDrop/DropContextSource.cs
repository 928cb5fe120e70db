/*
 * Pairs one dragged item with its parent object for DropContext's type queries.
 */
namespace This.Behaviors.DragAndDrop
{
	public class DropContextSource
	{
		public object ParentData { get; set; }

		public object Data { get; set; }
	}
}
