// Stand-in for LibVLCSharp.WPF (not served): a VideoView that hands a native child window to the
// real LibVLCSharp MediaPlayer, which draws the video into it. Its content sits in the same cell;
// unlike the package, no overlay window is made, so the native video covers that content.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        private VideoHost host;
        private MediaPlayer mediaPlayer;

        public VideoView()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            var video = new FrameworkElementFactory(typeof(VideoHost), "PART_Video");
            grid.AppendChild(video);
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            Template = new ControlTemplate(typeof(VideoView)) { VisualTree = grid };
        }

        public MediaPlayer MediaPlayer
        {
            get => mediaPlayer;
            set
            {
                if (mediaPlayer != null)
                {
                    mediaPlayer.Hwnd = IntPtr.Zero;
                }
                mediaPlayer = value;
                Attach();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            host = GetTemplateChild("PART_Video") as VideoHost;
            if (host != null)
            {
                host.HandleCreated = Attach;
            }
        }

        private void Attach()
        {
            if (mediaPlayer != null && host != null && host.Handle != IntPtr.Zero)
            {
                mediaPlayer.Hwnd = host.Handle;
            }
        }
    }

    /// <summary>
    /// A plain native child window for the player to render into.
    /// </summary>
    public class VideoHost : HwndHost
    {
        private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;

        public Action HandleCreated { get; set; }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN, 0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // Handle is set only after this returns, so the player is attached just after.
            Dispatcher.BeginInvoke(new Action(() => HandleCreated?.Invoke()));
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
