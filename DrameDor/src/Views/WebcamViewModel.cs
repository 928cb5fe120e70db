/*
 * View model for the webcam region in the recording, bio and merchandise use cases. Activation
 * sets the mode flags and aspect ratio, publishes STOPPED, waits on HasVideo, subscribes to option
 * and hardware events, and starts the preview for bio or merchandise. A new webcam selection is
 * applied at once when the recorder is STOPPED. Otherwise it is stored and replayed on the next
 * RecorderState change. Deactivation clears the options and publishes STOPPED again.
 */
using LibVLCSharp.Shared;
using System;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows;
using DrameDor.Services;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using Serilog;
using Serilog.Extensions.Logging;
using Microsoft.Extensions.Logging;
using SharpPlayer;
using System.IO;
using DrameDor.Models;
using System.Drawing;
using DrameDor.UIStateMachine;
using System.Diagnostics.CodeAnalysis;

namespace DrameDor.Views
{
    /// <summary>
    /// Three use cases show WebcamView and the two merchandise ones show MerchandiseWebcamView.
    /// </summary>
    [UseCasePart(UseCaseKeys.Recording, RegionKeys.WebcamDisplayRegion, typeof(WebcamView))]
    [UseCasePart(UseCaseKeys.RecordBio, RegionKeys.VideoBioVideoRegion, typeof(WebcamView))]
    [UseCasePart(UseCaseKeys.RecordBioTutorial, RegionKeys.VideoBioVideoRegion, typeof(WebcamView))]
    [UseCasePart(UseCaseKeys.MerchandiseRecord, RegionKeys.MerchandiseVideoRegion, typeof(MerchandiseWebcamView))]
    [UseCasePart(UseCaseKeys.MerchandiseRecordTutorial, RegionKeys.MerchandiseVideoRegion, typeof(MerchandiseWebcamView))]
    public class WebcamViewModel : ViewModelBase
    {
        private readonly ProcessingService processing;
        private readonly CaptureService capture;
        private readonly IEventAggregator events;
        private readonly Serilog.ILogger logger;
        /// <summary>
        /// Set once and never reset, so "Webcam ready" is logged at most once per instance.
        /// </summary>
        private bool wasEventFired = false;
        private RecorderStateEnum recorderState;
        private bool showPreview;
        /// <summary>
        /// The last selected webcam, used to ignore a repeated selection of the same id.
        /// </summary>
        private WebcamInfo previousWebcam = null;
        /// <summary>
        /// A selection that arrived while recording, held for replay on the next state change.
        /// </summary>
        private HardwareChangedEventArgs wasWebCamError = null;

        public bool HasVideo { get; set; }
        public bool IsVideoBio { get; set; }
        public bool IsMerchVideo { get; private set; }
        public double WebcamFPS { get; set; }
        public RecordOptions CaptureDevicesInfo { get; set; }
        public ICommand NewFrameCommand { get; set; }
        public Microsoft.Extensions.Logging.ILogger Logger { get; set; }
        public AVRational CameraAspectRatio { get; set; }

        public WebcamViewModel(ProcessingService processingService, CaptureService captureService, IEventAggregator eventAggregator, Serilog.ILogger logger)
        {
            this.processing = processingService;
            this.capture = captureService;
            this.events = eventAggregator;
            this.logger = logger;
            WebcamFPS = processing.TalkModeCaptureFps;

            // Wraps the Serilog logger as a Microsoft logger with category "VideoUtils".
            Logger = new SerilogLoggerFactory(this.logger).CreateLogger("VideoUtils");
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            // RecordBioTutorial leaves IsVideoBio false.
            IsVideoBio = UseCaseKeys.RecordBio.Equals(part.UseCase.Key);
            IsMerchVideo = UseCaseKeys.MerchandiseRecord.Equals(part.UseCase.Key) || UseCaseKeys.MerchandiseRecordTutorial.Equals(part.UseCase.Key);
            // Merchandise uses 2 over 3, and every other use case uses 3 over 2.
            CameraAspectRatio = IsMerchVideo ? new AVRational(2, 3) : new AVRational(3, 2);

            RaisePropertyChanged(() => IsVideoBio);
            RaisePropertyChanged(() => IsMerchVideo);
            RaisePropertyChanged(() => CaptureDevicesInfo);
            RaisePropertyChanged(() => RecorderState);

            events.GetEvent<WebCamStatusChangedEvent>().Publish(RecorderStateEnum.STOPPED);
            // The boolean result of the wait goes to NotifyWebcamReady in a continuation.
            UIStateManager.WaitForCondition(() => HasVideo, 30_000, 100).ContinueWith(t => NotifyWebcamReady(t.Result));

            events.GetEvent<UpdateRecordingOptionsEvent>().Subscribe(UpdateRecordingState);
            events.GetEvent<HardwareChangedEvent>().Subscribe(OnHardwareChanged);

            if (IsVideoBio || IsMerchVideo)
                capture.StartPreview();
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            // Runs the options handler with args built from null, which also resets ShowPreview
            // through that handler.
            UpdateRecordingState(new UpdateRecordingOptionsEventArgs(null));
            base.OnDeactivate(part);
            events.GetEvent<WebCamStatusChangedEvent>().Publish(RecorderStateEnum.STOPPED);
            NewFrameCommand = null;
        }

        public RecorderStateEnum RecorderState
        {
            get { return recorderState; }
            set
            {
                recorderState = value;
                // The state is stored first, so the replay sees it. Clearing previousWebcam makes
                // a non-null id count as a change. The pending event is cleared before the call,
                // so it is stored again if the state is still not STOPPED.
                if (wasWebCamError is not null)
                {
                    var pending = wasWebCamError;
                    wasWebCamError = null;
                    previousWebcam = null;
                    OnHardwareChanged(pending);
                }
                events.GetEvent<WebCamStatusChangedEvent>().Publish(value);
            }
        }
        public bool ShowPreview
        {
            get { return showPreview; }
            set
            {
                showPreview = value;
                RaisePropertyChanged();
            }
        }

        private void OnHardwareChanged(HardwareChangedEventArgs e)
        {
            // With a non-null id, the event passes when that id differs ordinally from
            // previousWebcam's id or previousWebcam is null. With a null id, it passes only when
            // previousWebcam is set. For example, previous "A" then "A" is skipped, and "B" is
            // handled.
            if (e.EventType == HardwareService.DeviceEventType.Selected
                && e.Device is WebcamInfo webcam
                && CaptureDevicesInfo is not null
                && (webcam?.Id?.Equals(previousWebcam?.Id, StringComparison.Ordinal) is bool sameId ? !sameId : previousWebcam is not null))
            {
                // Updated before the state check, so a deferred selection still counts as the
                // latest one.
                previousWebcam = webcam;
                CaptureDevicesInfo.Webcam = webcam?.Info;
                if (CaptureDevicesInfo?.Webcam is not null && recorderState == RecorderStateEnum.STOPPED)
                    RaisePropertyChanged(nameof(CaptureDevicesInfo));
                else if (RecorderState != RecorderStateEnum.STOPPED)
                    wasWebCamError = e;
            }
        }

        private void UpdateRecordingState(UpdateRecordingOptionsEventArgs args)
        {
            ShowPreview = args?.ShowPreview ?? true;
            RaisePropertyChanged(() => ShowPreview);

            // Options are replaced as a whole, and a null RecordOptions makes OnHardwareChanged
            // ignore selections.
            CaptureDevicesInfo = args?.RecordOptions;
            RaisePropertyChanged(() => CaptureDevicesInfo);
        }

        private void NotifyWebcamReady(bool hasVideo)
        {
            if (hasVideo & !wasEventFired)
            {
                logger.Debug("Webcam ready");
                wasEventFired = true;
            }
        }

        /// <summary>
        /// BitmapSource to Bitmap, not needed if we have a Bitmap
        /// </summary>
        /// <param name="bitmapsource"></param>
        /// <returns></returns>
        public static System.Drawing.Bitmap BitmapFromSource(System.Windows.Media.Imaging.BitmapSource bitmapsource)
        {
            // The image is encoded as BMP into memory and loaded as a Bitmap. That Bitmap is
            // copied so the result does not depend on the stream, which using disposes.
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapsource));
                enc.Save(outStream);
                return new Bitmap(new Bitmap(outStream));
            }
        }
    }

    /// <summary>
    /// Interaction logic for WebcamView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class WebcamView : UserControl
    {
    }
}
