using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace This.Controls
{
    /// <summary>
    /// Reads the pointer through Win32, since Mouse.GetPosition is not kept up to date during a
    /// drag and drop.
    /// </summary>
    public static class MouseUtilities
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetCursorPos(ref Win32Point pt);

        /// <summary>
        /// The pointer position on the screen, in device pixels.
        /// </summary>
        public static Point GetMousePosition()
        {
            var point = new Win32Point();
            GetCursorPos(ref point);
            return new Point(point.X, point.Y);
        }

        public static Point GetMousePosition(Visual relativeTo)
        {
            return relativeTo.PointFromScreen(GetMousePosition());
        }
    }
}
