/*
 * Names two modes, Fixed and Adaptive, for the spaced wrap panel.
 */
namespace This.Controls
{
	public enum SpacedWrapPanelMode
	{
		Fixed,
		Adaptive,
	}
}
