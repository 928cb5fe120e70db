/*
 * Hosts the application's main shell as a borderless window that opens maximised. The window is
 * its own data context. Every KeyDown that reaches the window is forwarded to the event aggregator
 * as a KeyDownEvent carrying the key. The button click handlers minimise the window, toggle
 * maximise/restore, or close it, and StateChanged swaps which of the maximise and restore buttons
 * is visible. Once the native handle exists, a message hook answers WM_GETMINMAXINFO so that a
 * maximised window fills only the work area of its nearest monitor, and closing the window shuts
 * the whole application down.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using Serilog;
using This.Events;

using DrameDor.Events;

namespace DrameDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Aggregator that carries key presses out to the rest of the application.
        /// </summary>
        private readonly IEventAggregator events;
        private readonly ILogger logger;

        /// <summary>
        /// Filled once in the constructor from the App's VersionString; the auto setter raises no
        /// change notification, so later assignments do not reach bindings.
        /// </summary>
        public string VersionText { get; set; }

        #region Win32

        /// <summary>
        /// Native calls HookProc uses to find the window's monitor and read its full and work-area
        /// rectangles.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr handle, uint flags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        /// <summary>
        /// Mirrors the Win32 RECT layout field for field; the sequential layout and field order
        /// must be kept for marshalling.
        /// </summary>
        [Serializable, System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }
        }

        [Serializable, System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// Copied from and back to the pointer carried by WM_GETMINMAXINFO, so the field order must
        /// match the native structure, which is copied by position.
        /// </summary>
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        };

        /// <summary>
        /// cbSize must hold the marshalled size of this struct before GetMonitorInfo is called, as
        /// HookProc does.
        /// </summary>
        public struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private const int WM_GETMINMAXINFO = 0x0024;
        /// <summary>
        /// Makes MonitorFromWindow return the closest monitor instead of none when the window lies
        /// outside every screen.
        /// </summary>
        private const UInt32 MONITOR_DEFAULTTONEAREST = 0x00000002;

        #endregion

        public MainWindow(IEventAggregator eventAggregator, ILogger logger)
        {
            // These are set before InitializeComponent, so any values the XAML gives these
            // properties take precedence.
            this.WindowStyle = WindowStyle.None;
            this.WindowState = WindowState.Maximized;
            this.AllowsTransparency = false;

            // Bindings in the XAML resolve against this window's own properties, such as
            // VersionText.
            DataContext = this;

            InitializeComponent();
            events = eventAggregator;
            this.logger = logger;
            VersionText = ((App)Application.Current).VersionString;

            KeyDown += OnHotkeyPRessed;
        }

        void OnHotkeyPRessed(object sender, KeyEventArgs e)
        {
            // Only the Key travels with the event; modifier state and the Handled flag are not
            // included.
            events.GetEvent<KeyDownEvent>().Publish(e.Key);
        }

        private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            logger.Debug("Main window minimised");
        }

        /// <summary>
        /// From Normal or Minimized this goes to Maximized; only Maximized returns to Normal.
        /// </summary>
        private void OnMaximizeRestoreButtonClick(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                logger.Debug("Main window state set to normal");
            }
            else
            {
                WindowState = WindowState.Maximized;
                logger.Debug("Main window maximised");
            }
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            logger.Debug("Main window close button clicked");
            Close();
        }

        /// <summary>
        /// Exactly one of the two buttons is visible: restore while maximised, and maximise
        /// otherwise, including while minimised.
        /// </summary>
        private void RefreshMaximizeRestoreButton()
        {
            if (WindowState == WindowState.Maximized)
            {
                maximizeButton.Visibility = Visibility.Collapsed;
                restoreButton.Visibility = Visibility.Visible;
            }
            else
            {
                maximizeButton.Visibility = Visibility.Visible;
                restoreButton.Visibility = Visibility.Collapsed;
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            RefreshMaximizeRestoreButton();
        }

        /// <summary>
        /// The HwndSource exists only once the native handle has been created, so the hook is
        /// attached here and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(HookProc);
        }

        /// <summary>
        /// A maximised borderless window would cover the taskbar, so the maximised size and
        /// position are set to the work area of the monitor the window is on.
        /// </summary>
        private IntPtr HookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                // The native structure is copied in, its maximised position and size are adjusted,
                // and it is written back with StructureToPtr.
                var mmi = System.Runtime.InteropServices.Marshal.PtrToStructure<MINMAXINFO>(lParam);
                IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (monitor != IntPtr.Zero)
                {
                    var info = new MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>() };
                    GetMonitorInfo(monitor, ref info);
                    // Position is relative to the monitor's top-left corner. For example, a
                    // monitor at 0,0,1920,1080 with work area 0,0,1920,1040 gives a position of
                    // 0,0 and a size of 1920x1040, which leaves a 40-pixel bottom taskbar
                    // uncovered.
                    mmi.ptMaxPosition.x = Math.Abs(info.rcWork.left - info.rcMonitor.left);
                    mmi.ptMaxPosition.y = Math.Abs(info.rcWork.top - info.rcMonitor.top);
                    mmi.ptMaxSize.x = Math.Abs(info.rcWork.right - info.rcWork.left);
                    mmi.ptMaxSize.y = Math.Abs(info.rcWork.bottom - info.rcWork.top);
                    System.Runtime.InteropServices.Marshal.StructureToPtr(mmi, lParam, true);
                }
            }
            // handled is never set, so WPF and the default window procedure still process every
            // message, including WM_GETMINMAXINFO after it has been adjusted.
            return IntPtr.Zero;
        }

        #region Ninject Root Application

        /// <summary>
        /// Closing the main window ends the whole application through Shutdown.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Application.Current.Shutdown();
        }
        #endregion
    }
}
