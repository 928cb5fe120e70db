/*
 * Holds the control enums: tooltip pointer directions with Description text for display, video
 * section list modes, and the Windows window-composition constants for accent effects.
 */
using System.ComponentModel;

namespace DrameDor.Controls
{
    [Description("Pointer direction")]
    public enum ToolTipDirection
    {
        [Description("Up (point left)")]
        Up,
        [Description("Up (point center)")]
        UpCentered,
        [Description("Down (point left)")]
        Down,
        [Description("Left (point up)")]
        Left,
        [Description("Right (point up)")]
        Right
    }

    internal enum WindowCompositionAttribute
    {
        /// <summary>
        /// The value here and those in AccentState are numbers defined by Windows, so they must not
        /// be renumbered or reordered.
        /// </summary>
        WCA_ACCENT_POLICY = 19
    }

    internal enum AccentState
    {
        ACCENT_DISABLED = 0,
        ACCENT_ENABLE_GRADIENT = 1,
        ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
        ACCENT_ENABLE_BLURBEHIND = 3,
        ACCENT_ENABLE_ACRYLICBLURBEHIND = 4,
        ACCENT_INVALID_STATE = 5
    }

    public enum VideoSectionListMode
    {
        Playback,
        Redact,
        Highlight
    }
}
