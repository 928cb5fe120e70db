/*
 * Holds the on-screen layout for a recording session: where the record controls and the webcam
 * overlay sit, how tall the webcam is, and the crop and focus rectangles the user selects. On
 * activation, positions and webcam height are read from configuration, with defaults when values
 * are missing. Event subscriptions then connect region-selection, fake-webcam and capture events
 * to the bound properties. Setting a crop rectangle rescales the webcam and moves it into that
 * region, remembering its pre-crop position so a reset or deactivation can put it back. On
 * deactivation the control and webcam positions are written back to configuration.
 */
using This.Events;
using This.Modularity;
using This.ViewModels;
using System.Windows;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System;

namespace DrameDor.Views {
    [UseCasePart(UseCaseKeys.Session, RegionKeys.RecordingRegion, typeof(RecordingView))]
    public class RecordingViewModel : ViewModelBase {
        private double controlsXPosition;

        private double controlsYPosition;

        /// <summary>
        /// Fraction of the monitor or crop height that the webcam takes up, set by
        /// InitWebcamHeight.
        /// </summary>
        private double relativeWebcamHeight;

        private double webcamHeight;

        private readonly IConfigService config;
        private readonly HardwareService hardware;
        private readonly IEventAggregator events;

        /// <summary>
        /// Webcam position from before the first crop. It is set only while no crop region is
        /// saved, so later crops keep the original spot.
        /// </summary>
        private Point? savedWebcamPosition;
        private bool isCropMaskVisible;
        private bool isFocusMaskVisible;
        private Rect cropMaskRect;
        private Rect focusMaskRect;
        private bool showCropSelectionOverlay;
        private bool showFocusSelectionOverlay;
        /// <summary>
        /// The crop region last applied to the webcam. The next crop measures the webcam's relative
        /// position against this region rather than against the monitor.
        /// </summary>
        private Rect? savedScreenRegion;
        private double webcamXPosition;
        private double webcamYPosition;
        private Visibility fakewebcamVisibility = Visibility.Collapsed;
        private double fakeWebcamWidth;
        private bool isRecordingHighlight;

        /// <summary>
        /// Five semi-transparent brushes, each with alpha 160 out of 255, so content under the
        /// focus mask stays visible.
        /// </summary>
        public List<Brush> FocusMaskPalette { get; set; } = new List<Brush>
        {
            new SolidColorBrush(Color.FromArgb(160, 34, 11, 71)),
            new SolidColorBrush(Color.FromArgb(160, 72, 102, 87)),
            new SolidColorBrush(Color.FromArgb(160, 53, 53, 87)),
            new SolidColorBrush(Color.FromArgb(160, 110, 96, 50)),
            new SolidColorBrush(Color.FromArgb(160, 66, 65, 107)),
        };

        public RecordingViewModel(IConfigService configService, HardwareService hardwareService, IEventAggregator eventAggregator) {
            config = configService;
            hardware = hardwareService;
            events = eventAggregator;
        }

        protected override void OnActivate(UseCasePart part) {
            App.Current.MainWindow.Hide();
            InitControlPositions();
            base.OnActivate(part);
            events.GetEvent<ShowScreenRegionSelectionEvent>().Subscribe(a => ShowRegionSelectionOverlay(a.AreaId, a.Show, a.reset));
            events.GetEvent<ShowFakeWebcamEvent>().Subscribe((show) => FakeWebcamVisibility = show ? Visibility.Visible : Visibility.Collapsed);

            // The highlight is on only for captures that are not in work mode, and any stop turns
            // it off.
            events.GetEvent<CaptureStartedEvent>().Subscribe((workMode) => IsRecordingHighlight = !workMode);
            events.GetEvent<CaptureStoppedEvent>().Subscribe((_) => IsRecordingHighlight = false);
        }

        protected override void OnDeactivate(UseCasePart part) {
            base.OnDeactivate(part);
            config.Set(ConfigKeys.RecordControlsXPos, ControlsXPosition);
            config.Set(ConfigKeys.RecordControlsYPos, ControlsYPosition);

            // The pre-crop position is restored before saving, so configuration keeps the webcam's
            // uncropped place rather than the one fitted into the crop region.
            if (savedWebcamPosition.HasValue) {
                WebcamXPosition = savedWebcamPosition.Value.X;
                WebcamYPosition = savedWebcamPosition.Value.Y;
                savedWebcamPosition = null;
                savedScreenRegion = null;
            }

            config.Set(ConfigKeys.WebcamXPos, WebcamXPosition);
            config.Set(ConfigKeys.WebcamYPos, WebcamYPosition);
        }

        public double WebcamHeight {
            get {
                return this.webcamHeight;
            }

            set {
                this.webcamHeight = value;
                this.RaisePropertyChanged(() => WebcamHeight);
            }
        }

        public double ControlsXPosition {
            get {
                return this.controlsXPosition;
            }

            set {
                this.controlsXPosition = value;
                this.RaisePropertyChanged(() => ControlsXPosition);
            }
        }

        public double ControlsYPosition {
            get {
                return this.controlsYPosition;
            }

            set {
                this.controlsYPosition = value;
                this.RaisePropertyChanged(() => ControlsYPosition);
            }
        }

        public double WebcamXPosition {
            get {
                return this.webcamXPosition;
            }

            set {
                this.webcamXPosition = value;
                this.RaisePropertyChanged(() => WebcamXPosition);
            }
        }

        public double WebcamYPosition {
            get {
                return this.webcamYPosition;
            }

            set {
                this.webcamYPosition = value;
                this.RaisePropertyChanged(() => WebcamYPosition);
            }
        }

        public Visibility FakeWebcamVisibility {
            get {
                return this.fakewebcamVisibility;
            }

            set {
                this.fakewebcamVisibility = value;
                // The width keeps the selected camera's aspect ratio at the current height. For
                // example, a height of 216 with a 1280x720 camera gives 216 / 720 * 1280 = 384.
                FakeWebcamWidth = WebcamHeight / hardware.SelectedWebcam.Info.height * hardware.SelectedWebcam.Info.width;
                RaisePropertyChanged(nameof(FakeWebcamVisibility));
            }
        }

        public double FakeWebcamWidth {
            get {
                return this.fakeWebcamWidth;
            }

            set {
                this.fakeWebcamWidth = value;
                RaisePropertyChanged(nameof(FakeWebcamWidth));
            }
        }

        public Rect FocusMaskRect {
            get {
                return this.focusMaskRect;
            }

            set {
                this.focusMaskRect = value;
                RaisePropertyChanged(nameof(FocusMaskRect));
                // Every assignment is published, including a reset to the empty rect, so listeners
                // also learn when the focus region is cleared.
                events.GetEvent<ScreenRegionSelectedEvent>().Publish(new ScreenRegionSelectedEventArgs(value, ScreenRegionEnum.FocusRegion));

                // due to how we are using the mask image and rectangle behind it, we need to show
                // the image only in the selected area. This evaluates are rect is empty, and if it is
                // we hide the image.
                IsFocusMaskVisible = value != default;
            }
        }

        public Rect CropMaskRect {
            get {
                return this.cropMaskRect;
            }

            set {
                this.cropMaskRect = value;
                RaisePropertyChanged(nameof(CropMaskRect));
                events.GetEvent<ScreenRegionSelectedEvent>().Publish(new ScreenRegionSelectedEventArgs(value, ScreenRegionEnum.CropRegion));
                // Listeners are told about the region before the webcam is refitted to it below.
                OnCropRegionSelected(value);
            }
        }

        public bool IsCropMaskVisible {
            get {
                return this.isCropMaskVisible;
            }

            set {
                this.isCropMaskVisible = value;
                this.RaisePropertyChanged(nameof(IsCropMaskVisible));
            }
        }

        public bool IsFocusMaskVisible {
            get {
                return this.isFocusMaskVisible;
            }

            set {
                this.isFocusMaskVisible = value;
                this.RaisePropertyChanged(nameof(IsFocusMaskVisible));
            }
        }

        public Rect ScreenSize => hardware.SelectedMonitor.MonitorArea;

        public bool ShowCropSelectionOverlay {
            get {
                return this.showCropSelectionOverlay;
            }

            set {
                this.showCropSelectionOverlay = value;
                this.RaisePropertyChanged(nameof(ShowCropSelectionOverlay));
            }
        }

        public bool ShowFocusSelectionOverlay {
            get {
                return this.showFocusSelectionOverlay;
            }

            set {
                this.showFocusSelectionOverlay = value;
                this.RaisePropertyChanged(nameof(ShowFocusSelectionOverlay));
            }
        }

        public bool IsRecordingHighlight {
            get {
                return this.isRecordingHighlight;
            }

            set {
                this.isRecordingHighlight = value;
                this.RaisePropertyChanged(nameof(IsRecordingHighlight));
            }
        }

        private void ShowRegionSelectionOverlay(ScreenRegionEnum areaId, bool show, bool reset) {
            if (areaId == ScreenRegionEnum.CropRegion) {
                if (reset) {
                    // Resetting through the property publishes the empty rect and hides the mask.
                    // The visibility assignment that follows then overrides this with show.
                    this.CropMaskRect = default(Rect);
                }

                this.IsCropMaskVisible = show;
                this.ShowCropSelectionOverlay = show;
            }

            if (areaId == ScreenRegionEnum.FocusRegion) {
                if (reset) {
                    this.FocusMaskRect = default(Rect);
                }

                this.IsFocusMaskVisible = show;
                this.ShowFocusSelectionOverlay = show;
            }
        }

        private void OnCropRegionSelected(Rect rect) {
            // resize webcam on crop region selection to match crop size
            if (rect != default(Rect)) {
                // A second crop measures the webcam against the previous crop region, because the
                // webcam already sits inside it. The first crop uses the selected monitor, or the
                // first connected monitor if none is selected.
                Rect monitor = savedScreenRegion ?? (hardware.SelectedMonitor ?? (MonitorInfo)hardware.ConnectedMonitors.First()).MonitorArea;

                // Figure out the webcam's relative position to the monitor
                var relX = (webcamXPosition - monitor.Left) / monitor.Width;
                // Example: a monitor at 0,0 sized 1920x1080 with the webcam at (192, 108) gives
                // relX = relY = 0.1. A crop rect at (100, 200) sized 800x600 then places the
                // webcam at (180, 260), and with the default 0.2 relative height it becomes 120
                // tall.
                var relY = (webcamYPosition - monitor.Top) / monitor.Height;

                WebcamHeight = rect.Height * relativeWebcamHeight;
                if (!savedScreenRegion.HasValue) {
                    savedWebcamPosition = new Point(WebcamXPosition, WebcamYPosition);
                }

                WebcamXPosition = rect.Left + (relX * rect.Width);
                WebcamYPosition = rect.Top + (relY * rect.Height);
                savedScreenRegion = rect;
            }
            else {
                // An empty rect undoes the crop only if one was applied. The saved position is
                // kept, so a later crop still knows the original spot until deactivation clears
                // it.
                if (savedWebcamPosition.HasValue) {
                    WebcamXPosition = savedWebcamPosition.Value.X;
                    WebcamYPosition = savedWebcamPosition.Value.Y;
                    savedScreenRegion = null;
                    InitWebcamHeight();
                }
            }

            FakeWebcamWidth = WebcamHeight / hardware.SelectedWebcam.Info.height * hardware.SelectedWebcam.Info.width;
            // The mask shows only when a non-empty rect is selected, since only then is there a
            // region to cut out.
            IsCropMaskVisible = rect != default;
        }

        private void InitControlPositions() {
            this.InitWebcamHeight();
            var screenSize = hardware.SelectedMonitor.ScreenSize;

            // When no position is stored, the webcam starts at 20, 20.
            var webX = config.Get<double?>(ConfigKeys.WebcamXPos, null) ?? 20;
            var webY = config.Get<double?>(ConfigKeys.WebcamYPos, null) ?? 20;

            WebcamXPosition = webX;
            WebcamYPosition = webY;

            // Without saved values, the controls start 100 to the left of the screen's horizontal
            // centre and 18 down, for example 860 on a 1920-wide screen.
            var x = config.Get<double?>(ConfigKeys.RecordControlsXPos, null) ?? ((screenSize.X / 2f) - 100);
            var y = config.Get<double?>(ConfigKeys.RecordControlsYPos, null) ?? 18;
            ControlsXPosition = x;
            ControlsYPosition = y;
        }

        private void InitWebcamHeight() {
            // Default the webcam to 20% of the height of the monitor
            var config = this.config.Get(ConfigKeys.WebcamHeightPercent, 0.0);
            // A stored percentage of zero or less counts as unset and becomes 20. For example, 25
            // gives a factor of 0.25, so a monitor 1080 high yields a webcam 270 high.
            this.relativeWebcamHeight = (config > 0 ? config : 20.0) / 100.0;
            this.WebcamHeight = (hardware.SelectedMonitor ?? (MonitorInfo)hardware.ConnectedMonitors.First()).ScreenSize.Y * this.relativeWebcamHeight;
        }
    }
}
