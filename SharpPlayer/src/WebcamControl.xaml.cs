/*
 * WPF control that turns a bound RecordOptions into source and output option arrays, opens them on
 * a native capture manager through SharpIntrface, and shows or forwards the frames the engine
 * delivers by callback. The constructor registers three callbacks held in readonly fields, so they
 * stay referenced while native code may call them, then starts InitWebcam. Changes to
 * CaptureDevicesInfo, becoming visible again after a hide, and reloading all run InitWebcam again.
 * Frames arrive on the engine's thread, are copied to a bitmap through the Dispatcher, and OnFrame
 * paces NewFrameCommand by a stopwatch. Unload clears callbacks and handlers and sets detached,
 * and Reattach restores them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharpPlayer.Properties;

namespace SharpPlayer
{
    /// <summary>
    /// Interaction logic for WebcamControl.xaml
    /// </summary>
    public partial class WebcamControl : UserControl
    {
        /// <summary>
        /// About 41.67 ms at the default 24 fps; OnFramesPerSecondChanged recomputes it.
        /// </summary>
        double refreshTimeMs = 1000d / 24; // time between frames in milliseconds

        /// <summary>
        /// InitWebcam sets it only when no NewFrameCommand is bound; otherwise the first OnFrame
        /// sets it and starts the stopwatch. InitWebcam stops the engine first when it is set.
        /// </summary>
        bool started; // returns true if the camera is on the air

        bool stoppedOnHide; // capture was stopped because the control was hidden
        bool detached; // handlers and callbacks were removed by Unload

        /// <summary>
        /// Counts NewFrameCommand executions; OnFrame compares framesRecorded times refreshTimeMs
        /// with the stopwatch to decide how many to run.
        /// </summary>
        int framesRecorded; // number of frames
        readonly Stopwatch sw; // stopwatch for synchronization of hardware and logical recording
        readonly SharpIntrface.FrameUpdate frameUpdateDelegate; // the delegate function that indicates whether i need to draw a frame or not
        readonly SharpIntrface.AboutMessage messageDelegate; // delegate for handling messages from the capture library
        readonly SharpIntrface.AboutStateChange stateChangeDelegate; // delegate for handling changes in program state (e.g. when an error occurs)

        /// <summary>
        /// Only frames whose sourceID equals this value are shown or forwarded.
        /// </summary>
        const int webcamSourceId = 0;

        /// <summary>
        /// Its manager handle is passed to every engine call except SetMessageDelegate, which takes
        /// no handle.
        /// </summary>
        readonly SharpIntrface sharpInterface;

        /// <summary>
        /// Constructor just initializes the webcam properties
        /// </summary>
        public WebcamControl()
        {
            InitializeComponent();

            // Initialize stopwatch 
            sw = new Stopwatch();

            // Add event handlers
            Unloaded += Unload;
            // A null data context unloads the control; see OnDataContextChanged.
            DataContextChanged += OnDataContextChanged;
            SizeChanged += OnSizeChanged;

            // Stop the camera when hidden
            IsVisibleChanged += IsVisibleChangedHandler;

            // Restore handlers and callbacks when loaded again or given a data context again; a new
            // data context restarts capture through the CaptureDevicesInfo binding.
            Loaded += (s, e) => Reattach(true);
            // This lambda and the Loaded lambda are never unsubscribed by Unload, so they remain
            // able to call Reattach after a detach.
            DataContextChanged += (s, e) => { if (e.NewValue != null) Reattach(false); };
          
            // Initialize delegates
            sharpInterface = new SharpIntrface();        
            frameUpdateDelegate = FrameUpdateCallback;
            messageDelegate = MessageCallback;
            stateChangeDelegate = StateChangeCallback;

            // set callbacks of dshow source
            SharpIntrface.SetFrameUpdateDelegate(sharpInterface.manager, frameUpdateDelegate);
            // The message callback is registered without the manager handle, unlike the other two.
            SharpIntrface.SetMessageDelegate(messageDelegate);
            SharpIntrface.SetStateChangeDelegate(sharpInterface.manager, stateChangeDelegate);

            // Initialize webcam
            InitWebcam().ContinueWith(
                ex => Logger?.Log(LogLevel.Error, ex.Exception, ex.Exception.Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Any new value, including null, reruns InitWebcam; null hides the display and the error
        /// text.
        /// </summary>
        public RecordOptions CaptureDevicesInfo
        {
            get => (RecordOptions)GetValue(CaptureDevicesInfoProperty);
            set => SetValue(CaptureDevicesInfoProperty, value);
        }

        public static readonly DependencyProperty CaptureDevicesInfoProperty =
            DependencyProperty.Register(nameof(CaptureDevicesInfo), typeof(RecordOptions), typeof(WebcamControl), new PropertyMetadata(null, OnCaptureInfoChanged));

        private static void OnCaptureInfoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Faults from InitWebcam are logged through Logger instead of being thrown to the
            // property system.
            if (d is WebcamControl webcamControl && (e.NewValue is RecordOptions || e.NewValue is null))
                webcamControl.InitWebcam().ContinueWith(
                    ex => webcamControl.Logger?.Log(LogLevel.Error, ex.Exception, ex.Exception.Message),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Besides toggling visibility, FrameUpdateCallback builds the preview bitmap only while
        /// this is true.
        /// </summary>
        public bool ShowPreview
        {
            get => (bool)GetValue(ShowPreviewProperty);
            set => SetValue(ShowPreviewProperty, value);
        }

        public static readonly DependencyProperty ShowPreviewProperty =
            DependencyProperty.Register("ShowPreview", typeof(bool), typeof(WebcamControl), new PropertyMetadata(false, OnShowPreviewChanged));

        private static void OnShowPreviewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WebcamControl webcamControl && e.NewValue is bool show)
                webcamControl.SetPreviewVisibility(show);
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the image keeps its layout space.
        /// </summary>
        private void SetPreviewVisibility(bool show) =>
            CameraDisplay.Visibility = show ? Visibility.Visible : Visibility.Hidden;

        /// <summary>
        /// Written on the UI thread by StateChangeCallback; InitWebcam waits while it is Running
        /// and Stop logs when it is Error.
        /// </summary>
        public RecorderStateEnum RecorderState
        {
            get => (RecorderStateEnum)GetValue(RecorderStateProperty);
            set => SetValue(RecorderStateProperty, value);
        }

        public static readonly DependencyProperty RecorderStateProperty =
            DependencyProperty.Register("RecorderState", typeof(RecorderStateEnum), typeof(WebcamControl), new PropertyMetadata(RecorderStateEnum.Stopped));

        /// <summary>
        /// Gets or sets the frame rate the video should play at.
        /// </summary>
        public double FramesPerSecond
        {
            get => (double)GetValue(FramesPerSecondProperty);
            set => SetValue(FramesPerSecondProperty, value);
        }

        public static readonly DependencyProperty FramesPerSecondProperty =
            DependencyProperty.Register("FramesPerSecond", typeof(double), typeof(WebcamControl), new PropertyMetadata(24.0, OnFramesPerSecondChanged));

        /// <summary>
        /// Example: 30 fps gives a refreshTimeMs of 1000 / 30 = 33.3 ms.
        /// </summary>
        private static void OnFramesPerSecondChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WebcamControl webcamControl && e.NewValue is double frames)
                webcamControl.refreshTimeMs = 1000 / frames;
        }

        /// <summary>
        /// Gets or sets the command to execute when a new video frame is ready.
        /// </summary>
        public ICommand NewFrameCommand
        {
            get => (ICommand)GetValue(NewFrameCommandProperty);
            set => SetValue(NewFrameCommandProperty, value);
        }

        /// <summary>
        /// When set, OnFrame executes it with each paced bitmap, and InitWebcam leaves started for
        /// OnFrame to set.
        /// </summary>
        public static readonly DependencyProperty NewFrameCommandProperty =
            DependencyProperty.Register("NewFrameCommand", typeof(ICommand), typeof(WebcamControl), new PropertyMetadata(null));

        /// <summary>
        /// Set to true by OnFrame when a frame is forwarded.
        /// </summary>
        public bool HasVideo
        {
            get => (bool)GetValue(HasVideoProperty);
            set => SetValue(HasVideoProperty, value);
        }

        public static readonly DependencyProperty HasVideoProperty =
            DependencyProperty.Register("HasVideo", typeof(bool), typeof(WebcamControl), new PropertyMetadata(false));

        public ILogger Logger
        {
            get => (ILogger)GetValue(LoggerProperty);
            set => SetValue(LoggerProperty, value);
        }

        public static readonly DependencyProperty LoggerProperty =
            DependencyProperty.Register("Logger", typeof(ILogger), typeof(WebcamControl), new PropertyMetadata(null));

        public AVRational CameraPreviewAspectRatio
        {
            get => (AVRational)GetValue(CameraPreviewAspectRatioProperty);
            set => SetValue(CameraPreviewAspectRatioProperty, value);
        }

        /// <summary>
        /// Defaults to 3:2; changes reclip the preview at the control's current ActualHeight.
        /// </summary>
        public static readonly DependencyProperty CameraPreviewAspectRatioProperty =
            DependencyProperty.Register("CameraPreviewAspectRatio", typeof(AVRational), typeof(WebcamControl), new PropertyMetadata(new AVRational(3, 2), OnPreviewAspectRatioChanged));

        private static void OnPreviewAspectRatioChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WebcamControl webcamControl && e.NewValue is AVRational ratio)
                webcamControl.SetPreviewAspectRatio(ratio, webcamControl.ActualHeight);
        }

        /// <summary>
        /// Width is height × num ÷ den, and the clip is centered horizontally on CameraDisplay.
        /// Example: height 480 with 3:2 gives width 720; with a display 800 wide the clip starts at
        /// x = 40 and spans to 760, full display height.
        /// </summary>
        private void SetPreviewAspectRatio(AVRational ratio, double height)
        {
            var width = height * ratio.num / ratio.den;
            CameraDisplay.Clip = new RectangleGeometry(new Rect((CameraDisplay.ActualWidth - width) / 2, 0, width, CameraDisplay.ActualHeight));
        }

        /// <summary>
        /// Uses the new control height from the event rather than ActualHeight.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e) =>
            SetPreviewAspectRatio(CameraPreviewAspectRatio, e.NewSize.Height);

        /// <summary>
        /// Stops any running capture, returns early when neither a desktop source nor a named
        /// webcam is configured, waits for the engine to leave Running, fills option defaults, pads
        /// both arrays to 8 entries and opens and starts the engine. An open failure shows
        /// WebcamError instead of the image.
        /// </summary>
        public async Task InitWebcam()
        {
            try
            {
                if (started) // stop all
                {
                    sw.Stop();
                    Stop();
                    started = false;
                }

                // Microphone- or loopback-only settings also return here, because only Desktop or
                // a webcam name lets capture proceed.
                if (CaptureDevicesInfo?.Desktop == null && 
                    string.IsNullOrWhiteSpace(CaptureDevicesInfo?.Webcam?.name))
                {
                    WebcamError.Visibility = Visibility.Collapsed;
                    CameraDisplay.Visibility = Visibility.Hidden;
                    return;
                }

                // wait for device free
                var localSw = new Stopwatch();
                localSw.Start();
                // Polls every 200 ms, about 25 times at most; after 5000 ms it continues even if
                // the state is still Running.
                while (RecorderState == RecorderStateEnum.Running && localSw.ElapsedMilliseconds < 5000)
                    await Task.Delay(200);
                localSw = null;

                // Eight initialized blank entries per kind serve as padding for the fixed-size
                // arrays passed to OpenSource.
                var srcArray = new SourceOptionsHandle[8];
                var outArray = new OutOptionHandle[8];
                for (var i = 0; i < 8; i++)
                {
                    srcArray[i].init();
                    outArray[i].init();
                }

                var outList = new List<OutOptionHandle>();
                if (CaptureDevicesInfo?.CameraOut != null)
                {
                    // Value of a nullable struct is a copy, so the defaults below apply only to
                    // what is sent to the engine, not to the bound RecordOptions.
                    var options = CaptureDevicesInfo.CameraOut.Value;
                    if (options.width == 0) options.width = 640;
                    if (options.height == 0) options.height = 480;
                    // Zero, -1 and empty string mark unset fields; the camera falls back to
                    // 640×480, CRF 23, preset medium, type 0 and bgr24.
                    if (options.crf == 0) options.crf = 23;
                    if (options.preset == "") options.preset = "medium";
                    if (options.type == -1) options.type = 0;
                    if (options.format == "") options.format = "bgr24";
                    outList.Add(options);
                }

                if (CaptureDevicesInfo?.AudioOut != null)
                {
                    var options = CaptureDevicesInfo.AudioOut.Value;
                    // Audio uses -1 as unset, giving AAC at 44100 Hz, 2 channels, 256000 bit/s and
                    // sample size 1024, type 1.
                    if (options.sampleFmt == -1) options.sampleFmt = 8;
                    if (string.IsNullOrEmpty(options.codecName)) options.codecName = "aac";
                    if (options.sampleRate == -1) options.sampleRate = 44100;
                    if (options.type == -1) options.type = 1;
                    if (options.sampleSize == -1) options.sampleSize = 1024;
                    if (options.bitrate == -1) options.bitrate = 256000;
                    if (options.channels == -1) options.channels = 2;
                    outList.Add(options);
                }

                if (CaptureDevicesInfo?.DesktopOut != null)
                {
                    var options = CaptureDevicesInfo.DesktopOut.Value;
                    // Desktop defaults differ from the camera: 1280×720, CRF 28 and 12/1 frame
                    // rate.
                    if (options.width == 0) options.width = 1280;
                    if (options.height == 0) options.height = 720;
                    if (options.crf == 0) options.crf = 28;
                    if (options.preset == "") options.preset = "medium";
                    if (options.type == -1) options.type = 0;
                    if (options.format == "") options.format = "bgr24";
                    if (options.framerate.num == 0) options.framerate.num = 12;
                    if (options.framerate.den == 0) options.framerate.den = 1;
                    outList.Add(options);
                }

                // set recorder sources
                var sourcesList = new List<SourceOptionsHandle>();
                if (!string.IsNullOrWhiteSpace(CaptureDevicesInfo?.Webcam?.name))
                {
                    sourcesList.Add(CaptureDevicesInfo.Webcam.Value);
                }

                if (!string.IsNullOrWhiteSpace(CaptureDevicesInfo?.Microphone?.name))
                {
                    sourcesList.Add(CaptureDevicesInfo.Microphone.Value);
                }

                if (CaptureDevicesInfo?.Loopback != null)
                {
                    sourcesList.Add(CaptureDevicesInfo.Loopback.Value);
                }

                if (CaptureDevicesInfo?.Desktop != null)
                {
                    sourcesList.Add(CaptureDevicesInfo.Desktop.Value);
                }

                var srcJson = JsonConvert.SerializeObject(sourcesList.Concat(srcArray.ToList().Take(8 - sourcesList.Count)).ToArray());
                var outJson = JsonConvert.SerializeObject(outList.Concat(outArray.ToList().Take(8 - outList.Count)).ToArray());

                // Real entries come first, then blanks up to 8; the counts tell the engine how
                // many are real. Example: webcam plus microphone sends 2 sources and 6 blanks with
                // count 2. A non-zero result is treated as failure.
                if (SharpIntrface.OpenSource(sharpInterface.manager, sourcesList.Concat(srcArray.ToList().Take(8 - sourcesList.Count)).ToArray(), sourcesList.Count, outList.Concat(outArray.ToList().Take(8 - outList.Count)).ToArray(), outList.Count) != 0)
                {
                    WebcamError.Visibility = Visibility.Visible;
                    CameraDisplay.Visibility = Visibility.Hidden;
                    return;
                }
                WebcamError.Visibility = Visibility.Collapsed;
                CameraDisplay.Visibility = Visibility.Visible;
                SharpIntrface.Start(sharpInterface.manager);
                // With a command bound, started stays false so the first OnFrame starts the
                // stopwatch from zero elapsed.
                if (NewFrameCommand == null)
                {
                    started = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Called by camera to tell me whether a new frame is there
        /// </summary>
        /// <param name="frameInfoRef">link to frame information</param>
        public unsafe void FrameUpdateCallback(ref FrameInfo frameInfoRef)
        {
            try
            {
                if (frameInfoRef.sourceID == webcamSourceId)
                {
                    var frameInfo = frameInfoRef;
                    Dispatcher.Invoke(() =>
                    {
                        // Only video frames are handled, and only when a preview or a command will
                        // use them; each use builds its own bitmap.
                        if (frameInfo.type == (int)StreamTypeEnum.VS_VIDEO && (ShowPreview || NewFrameCommand != null)) // webcam
                        {
                            if (ShowPreview)
                            {
                                // Display frame
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var imageSource = FrameToBitmap(frameInfo);
                                    CameraDisplay.Source = imageSource;
                                });
                            }

                            // Send frame
                            if (NewFrameCommand != null)
                            {
                                OnFrame(FrameToBitmap(frameInfo));
                            }
                        }               
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies a packed BGR24 video frame into a bitmap; call it while the engine's callback
        /// still holds the frame, on the thread that will use the bitmap.
        /// </summary>
        public static unsafe BitmapSource FrameToBitmap(FrameInfo frameInfo)
        {
            // Reads the first stride and copies stride × height bytes from the first plane.
            // Example: 640×480 BGR24 with stride 1920 copies 921,600 bytes into a 96-DPI bitmap.
            var stride = *frameInfo.linesize;
            var byteArray = new byte[stride * frameInfo.height];
            Marshal.Copy((IntPtr)(*frameInfo.frame), byteArray, 0, byteArray.Length);
            return BitmapSource.Create(frameInfo.width, frameInfo.height, 96, 96, PixelFormats.Bgr24, null, byteArray, stride);
        }

        public void MessageCallback(ref Message message)
        {
            if (message.messageType == (int)StreamTypeEnum.VS_ERROR) //error
            {
            }
        }

        /// <summary>
        /// Casts the engine's integer code directly to RecorderStateEnum, so codes 0, 1 and 2 map
        /// to Stopped, Running and Error.
        /// </summary>
        public void StateChangeCallback(int stateChange)
        {
            // Run on a separate task to prevent a deadlock
            Task.Run(() => Dispatcher.Invoke(() => RecorderState = (RecorderStateEnum)stateChange));
        }

        /// <summary>
        /// Paces command executions to FramesPerSecond, repeating a frame to catch up. Example at
        /// 41.67 ms: at 100 ms elapsed with 0 sent, it runs at 0, 41.67 and 83.3, stopping at 3
        /// because 125 &gt; 100; a frame arriving at 110 ms then returns early since 125 &gt; 110.
        /// </summary>
        private void OnFrame(BitmapSource frame)
        {
            HasVideo = true;

            if (NewFrameCommand != null)
            {
                if (!started)
                {
                    sw.Start();
                    started = true;
                }

                if (framesRecorded * refreshTimeMs > sw.ElapsedMilliseconds)
                    return;

                while (frame != null && framesRecorded * refreshTimeMs < sw.ElapsedMilliseconds)
                {
                    NewFrameCommand.Execute(frame);
                    framesRecorded++;
                }
            }
        }

        void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding pauses the stopwatch and stops the engine; only a capture stopped this way is
            // restarted when the control becomes visible again.
            if (e.NewValue is bool isVisble && !isVisble) // if not visible
            {
                sw.Stop();
                Stop();
                stoppedOnHide = true;
            }
            else if (stoppedOnHide)
            {
                stoppedOnHide = false;
                InitWebcam().ContinueWith(
                    ex => Logger?.Log(LogLevel.Error, ex.Exception, ex.Exception.Message),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Does nothing unless Unload has run, which prevents subscribing handlers twice. Loaded
        /// passes true to reopen capture; a new data context passes false because the binding rerun
        /// reopens it.
        /// </summary>
        private void Reattach(bool restart)
        {
            if (!detached)
                return;
            detached = false;
            stoppedOnHide = false;

            SizeChanged += OnSizeChanged;
            SharpIntrface.SetFrameUpdateDelegate(sharpInterface.manager, frameUpdateDelegate);
            SharpIntrface.SetMessageDelegate(messageDelegate);
            SharpIntrface.SetStateChangeDelegate(sharpInterface.manager, stateChangeDelegate);
            Unloaded += Unload;
            DataContextChanged += OnDataContextChanged;
            IsVisibleChanged += IsVisibleChangedHandler;

            if (restart)
                InitWebcam().ContinueWith(
                    ex => Logger?.Log(LogLevel.Error, ex.Exception, ex.Exception.Message),
                    TaskContinuationOptions.OnlyOnFaulted);
        }
        /// <summary>
        /// Clears the engine callbacks before stopping, pauses 50 ms, then stops and removes
        /// handlers and marks the control detached so Reattach can restore it. Exceptions are
        /// swallowed.
        /// </summary>
        private void Unload(object sender, RoutedEventArgs args)
        {
            try
            {
                SizeChanged -= OnSizeChanged;

                //Disable Callbacks
                SharpIntrface.SetFrameUpdateDelegate(sharpInterface.manager, null);
                SharpIntrface.SetStateChangeDelegate(sharpInterface.manager, null);
                SharpIntrface.SetMessageDelegate(null);

                Thread.Sleep(50);

                // Stop and release
                Stop();

                // un subscribe handlers
                Unloaded -= Unload;
                DataContextChanged -= OnDataContextChanged;
                started = false;

                IsVisibleChanged -= IsVisibleChangedHandler;
                detached = true;
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Only a null data context unloads; Unload ignores its sender and arguments, so nulls are
        /// passed.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
            {
                Unload(null, null);
            }
        }

        /// <summary>
        /// Logs WebcamError text at Debug level when the state is Error, then asks the engine to
        /// stop; any exception is swallowed.
        /// </summary>
        private void Stop()
        {
            try
            {
                if (RecorderState == RecorderStateEnum.Error && !string.IsNullOrWhiteSpace(WebcamError.Text))
                {
                    Logger?.Log(LogLevel.Debug, WebcamError.Text);
                }
                SharpIntrface.Stop(sharpInterface.manager);
            }
            catch(Exception)
            {
            }
        }
     }
}
