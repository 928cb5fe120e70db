/*
 * Borderless, topmost, transparent window that covers the monitor chosen in HardwareService. It
 * reads that monitor's area and moves onto it once the window handle exists and again whenever its
 * visibility changes.
 */
using System.Windows;
using DrameDor.Services;

namespace DrameDor.Controls;

public partial class RecordWindow : Window
{
    private readonly HardwareService hardware;
    private readonly Serilog.ILogger logger;
    private Rect screenRectangle;

    public RecordWindow(HardwareService hardwareService, Serilog.ILogger logger)
    {
#pragma warning disable CS0219 // Variable is assigned but its value is never used
        var controlsCanvas = FindName("ControlsCanvas") as System.Windows.Controls.Canvas;
#pragma warning restore CS0219 // Variable is assigned but its value is never used
        var recordingRegion = FindName("RecordingRegion") as System.Windows.Controls.ContentControl;
        // WPF rejects AllowsTransparency with any style other than None, and both must be set
        // before the window is shown.
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        AllowsTransparency = true;

        DataContext = this;
        InitializeComponent();
        hardware = hardwareService;
        this.logger = logger;
        screenRectangle = hardware.SelectedMonitor.MonitorArea;
        // IsVisibleChanged fires on both show and hide, so the window is moved each time.
        IsVisibleChanged += (s, e) => MoveWindowToActiveMonitor();
    }

    protected override void OnSourceInitialized(System.EventArgs e)
    {
        base.OnSourceInitialized(e);
        MoveWindowToActiveMonitor();
    }

    private void MoveWindowToActiveMonitor()
    {
        screenRectangle = hardware.SelectedMonitor.MonitorArea;
        // A maximized window ignores Left and Top, so it is restored, moved to the monitor's
        // top-left corner, then maximized there.
        WindowState = WindowState.Normal;
        Left = screenRectangle.Left;
        Top = screenRectangle.Top;
        WindowState = WindowState.Maximized;

    }
}
