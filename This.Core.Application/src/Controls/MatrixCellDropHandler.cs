/*
 * Names the drop locations within a matrix cell and a callback that gets the location with the
 * source and target objects and returns a response.
 */
namespace This.Controls
{
    public enum MatrixCellDropLocation
    {
        None,
        Center,
        Left,
        Top,
        Right,
        Bottom
    }
	public enum MatrixCellDropResponse
	{
		Default,
		IgnoreDrop
	}
	public delegate MatrixCellDropResponse MatrixCellDropHandler(MatrixCellDropLocation location, object sourceObject, object targetObject);
}
