/*
 * Controls recording by publishing recorder options through the event aggregator, in one of two
 * modes. Talk mode uses a webcam preview, the microphone and, optionally, system audio. Work mode
 * records only the desktop and cuts it into chunks on a timer. Output goes to per-segment
 * directories from ProcessingService, as files named chunk001.mp4, chunk002.mp4 and so on.
 * segmentCounter and chunkCounter choose the current file, and EndSegment and the chunk timer pass
 * each finished file to ProcessingService. The sync-point dictionaries are shared with
 * ProcessingService. Work-mode elapsed time builds up across spans that StartTimer, StopTimer and
 * each chunk split open and close.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Serilog;
using SharedFunctions;
using SharpPlayer;
using This.Events;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services.DispatcherInterface;
using DrameDor.UIStateMachine;

namespace DrameDor.Services
{
    public class CaptureService : IDisposable
    {
        /// <summary>
        /// Both counters start at 1 and name the file being written; EndSegment and Init reset
        /// chunkCounter to 1.
        /// </summary>
        private int segmentCounter = 1;
        private int chunkCounter = 1;
        private const double maxPlaybackDurationSeconds = 30;

        /// <summary>
        /// Keyed by segment number, and the same instances are handed to ProcessingService in the
        /// constructor, so both sides see the same entries.
        /// </summary>
        public ConcurrentDictionary<int, DateTime> CaptureSyncPoints { get; }
        public ConcurrentDictionary<int, DateTime> AudioSyncPoints { get; }
        /// <summary>
        /// Chunk length in seconds, equal to 30 × 12 / configured work-mode capture fps; at 1 fps
        /// that is 360 s, and at 12 fps it is 30 s.
        /// </summary>
        private readonly double maxRecordDurationSeconds;
        private readonly ILogger logger;
        private readonly IConfigService config;
        private readonly HardwareService hardware;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;
        private readonly ProcessingService processing;
        private bool isWorkMode;
        private Timer chunkingTimer;
        private Rect captureArea;
        /// <summary>
        /// Static, so every instance shares this one lock.
        /// </summary>
        private static readonly Object lockObj = new Object();
        /// <summary>
        /// Total of the work-mode spans already closed; WorkModeElapsed adds the span that is still
        /// open.
        /// </summary>
        private TimeSpan workModeElapsedPreviousSegments;
        /// <summary>
        /// The open span counts only while isRecording and isTimerRunning are both true and the
        /// service is in work mode.
        /// </summary>
        private bool isTimerRunning;
        private bool isRecording;
        private RecorderStateEnum recorderState;

        public Rect CaptureArea
        {
            get => captureArea;
            set => captureArea = value;
        }
        public CaptureService(ProcessingService processingService, IConfigService configservice, HardwareService hardwareService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, ILogger logger)
        {
            this.logger = logger;
            this.config = configservice;
            this.processing = processingService;
            CaptureSyncPoints = new ConcurrentDictionary<int, DateTime>();
            AudioSyncPoints = new ConcurrentDictionary<int, DateTime>();
            this.processing.CaptureSyncPoints = CaptureSyncPoints;
            this.processing.AudioSyncPoints = AudioSyncPoints;
            this.hardware = hardwareService;
            this.events = eventAggregator;
            this.dispatcher = dispatcher;
            this.maxRecordDurationSeconds = maxPlaybackDurationSeconds * (12d / config.Get<float>(Configuration.ConfigKeys.WorkModeCaptureFramesPerSecond));
            workModeElapsedPreviousSegments = default;
        }

        public DateTime LastCaptureStarted
        {
            get;
            private set;
        }

        public bool IsWorkMode
        {
            get { return isWorkMode; }
            set
            {
                isWorkMode = value;
                CommandManager.InvalidateRequerySuggested(); // Forces all RelayCommand objects' CanExecute to be called
            }
        }

        /// <summary>
        /// With 120 s already banked and the current span started 15 s ago, this returns 135 s;
        /// outside work mode, or while paused, only the banked total is returned.
        /// </summary>
        public TimeSpan WorkModeElapsed => workModeElapsedPreviousSegments + ((IsWorkMode && isRecording && isTimerRunning) ? DateTime.UtcNow - LastCaptureStarted : TimeSpan.Zero);

        public RecorderStateEnum RecorderState { get => recorderState; set => recorderState = value; }

        /// <summary>
        /// Passes -1 to ClearDirectory, then resets the counters, the sync points and the elapsed
        /// total, and disposes any chunk timer left running.
        /// </summary>
        public async Task Init()
        {
            await this.processing.ClearDirectory(-1);
            this.AudioSyncPoints.Clear();
            this.CaptureSyncPoints.Clear();
            this.segmentCounter = 1;
            this.chunkCounter = 1;
            this.workModeElapsedPreviousSegments = TimeSpan.Zero;
            chunkingTimer?.Dispose();
        }

        /// <summary>
        /// Banks the open span; it should only follow StartTimer or StartCapture, because it
        /// measures from LastCaptureStarted.
        /// </summary>
        public void StopTimer()
        {
            this.workModeElapsedPreviousSegments += DateTime.UtcNow - LastCaptureStarted;
            isTimerRunning = false;
        }
        /// <summary>
        /// Opens a new span without touching the banked total.
        /// </summary>
        public void StartTimer()
        {
            LastCaptureStarted = DateTime.UtcNow;
            isTimerRunning = true;
        }

        public async Task ClearCurrentSegment()
        {
            logger.Debug($"Deleting files for segment {segmentCounter}");

            // Only the capture sync point for the segment is removed; AudioSyncPoints keeps its
            // entry.
            if (this.CaptureSyncPoints.ContainsKey(segmentCounter))
            {
                this.CaptureSyncPoints.TryRemove(segmentCounter, out DateTime _);
            }
            await this.processing.ClearDirectory(segmentCounter);
        }

        /// <summary>
        /// The options are published before the timers start, so the first chunk goes to the file
        /// named by the current counters.
        /// </summary>
        public void StartCapture(bool workMode, Rect captureArea)
        {
            this.CaptureArea = captureArea;
            this.IsWorkMode = workMode;
            this.events.GetEvent<UpdateRecordingOptionsEvent>().Publish((new UpdateRecordingOptionsEventArgs(this.GetInputOptions(workMode, captureArea), !workMode)));
            this.LastCaptureStarted = DateTime.UtcNow;
            isRecording = true;
            isTimerRunning = true;
            if (workMode)
            {
                // The due time and the period both equal the chunk length, converted to whole
                // seconds before multiplying; 360 s gives a split every 360000 ms.
                chunkingTimer = new Timer(SplitNewChunk, null, (int)this.maxRecordDurationSeconds * 1000, (int)this.maxRecordDurationSeconds * 1000);
            }
            logger.Information("Starting " + (workMode ? "work mode" : "talk mode") + " capture");
            this.events.GetEvent<CaptureStartedEvent>().Publish(workMode);
        }

        public async Task StopCapture(bool saveResearchDuration = false)
        {
            // Publishing null options stops the recorder; the 200 ms delay comes before the
            // duration is saved and the open span is banked.
            this.events.GetEvent<UpdateRecordingOptionsEvent>().Publish((new UpdateRecordingOptionsEventArgs(null, false)));
            this.events.GetEvent<CaptureStoppedEvent>().Publish(IsWorkMode);
            chunkingTimer?.Dispose();
            await Task.Delay(200);
            if (saveResearchDuration)
            {
                await SaveResearchDuration();
            }
            // only add if the recording has actually stopped, and counting is active
            if (isWorkMode && isRecording && isTimerRunning)
            {
                this.workModeElapsedPreviousSegments += DateTime.UtcNow - LastCaptureStarted;
            }
            isRecording = false;
        }
        /// <summary>
        /// Moves to the next segment before processing, so the finished file is handed over under
        /// its old segment and chunk numbers.
        /// </summary>
        public async Task EndSegment(string title)
        {
            var prevSegmentCounter = segmentCounter;
            var prevChunkCounter = chunkCounter;
            this.segmentCounter++;
            this.chunkCounter = 1;
            await this.processing.ProcessVideoChunk(prevSegmentCounter, prevChunkCounter, IsWorkMode, title);
        }

        /// <summary>
        /// Publishes only a 640×480 bgr24 webcam output with no file name, using the same true flag
        /// that talk mode sends.
        /// </summary>
        public void StartPreview()
        {
            OutOptionHandle di = new OutOptionHandle();
            di.init();
            di.type = 0;
            di.sourcesID[0] = 0;
            di.width = 640;
            di.height = 480;
            di.format = "bgr24";
            di.outType = 0;
            di.fileName = "";
            var previewOptions = new RecordOptions { Webcam = hardware.SelectedWebcam.Info, CameraOut = di };
            this.events.GetEvent<UpdateRecordingOptionsEvent>().Publish(new UpdateRecordingOptionsEventArgs(previewOptions, true));
        }

        public void SetSessionName(string name)
        {
            processing.SetSessionName(name);
        }

        public async Task SaveResearchDuration()
        {
            await Task.Delay(100);
            // Stores whole seconds, truncated; 135.9 s is saved as 135.
            this.processing.SaveResearchDuration((int)this.WorkModeElapsed.TotalSeconds);
        }

        public RecordOptions GetInputOptions(bool workMode, Rect captureArea)
        {
            // The d3 format pads the chunk number, so chunk 7 becomes chunk007.mp4; numbers above
            // 999 simply get four digits.
            var fileName = Path.GetFullPath(Path.Combine(this.processing.GetSegementDir(segmentCounter), $"chunk{chunkCounter:d3}.mp4")); // maximum three digits, we don't expect more than 1000 chunks...
            OutOptionHandle extraWebcamMpeg = new OutOptionHandle();
            // The segment directory must exist before the recorder opens the file inside it.
            processing.EnsureHiddenDirectoryExists(this.processing.GetSegementDir(segmentCounter));
            extraWebcamMpeg.init();
            extraWebcamMpeg.fileName = fileName;
            extraWebcamMpeg.outType = 2;
            extraWebcamMpeg.type = 0; // This value does not matter
            extraWebcamMpeg.sourcesID[0] = 2;
            extraWebcamMpeg.width = 1280;
            extraWebcamMpeg.height = 720;
            extraWebcamMpeg.format = "bgr24";
            // Work mode uses 24 here and talk mode uses 1.
            extraWebcamMpeg.timescale = workMode ? 24 : 1;

            OutOptionHandle recordMpeg = new OutOptionHandle();
            recordMpeg.init();

            RecordOptions options = new RecordOptions();
            options.CameraOut = null;

            SourceOptionsHandle desktopCaptureOptions;

            // In talk mode the audio output writes to the same file name as the desktop output.
            if (!workMode)
            {
                // Set up preview recording
                OutOptionHandle di = new OutOptionHandle();
                di.init();
                di.type = 0;
                di.sourcesID[0] = 0;
                di.width = 640;
                di.height = 480;
                di.format = "bgr24";
                // Always 1 here, since this branch runs only in talk mode.
                di.timescale = workMode ? 24 : 1;
                di.outType = 0;
                di.fileName = "";
                options.CameraOut = di;
                // sources always have a type id, 0 for webcam, 1 for microphone/loopback, 2 for desktop
                options.Webcam = this.hardware.SelectedWebcam.Info;
                options.Microphone = this.hardware.SelectedMicrophone.Info;

                recordMpeg.sourcesID[0] = 0;
                recordMpeg.fileName = fileName;
                recordMpeg.outType = 1;

                // include loopback audio in the recording
                if (config.Get<bool>(ConfigKeys.RecordSystemAudio))
                {
                    var loopback = new SourceOptionsHandle();
                    loopback.init();
                    loopback.format = "loopback";
                    loopback.sourceID = 1;
                    loopback.enable = 1;
                    loopback.type = 1;
                    loopback.timeDelay = -800;
                    options.Loopback = loopback;
                    // With system audio on, the recording takes the loopback as its second source,
                    // alongside source 0.
                    recordMpeg.sourcesID[1] = 1;
                }
            }

            desktopCaptureOptions = new SourceOptionsHandle();
            desktopCaptureOptions.init();
            desktopCaptureOptions.format = "gdigrab";
            desktopCaptureOptions.name = "desktop";
            desktopCaptureOptions.sourceID = 2;
            desktopCaptureOptions.enable = 1;
            desktopCaptureOptions.type = 0;

            // The capture rectangle is truncated to whole pixels; a Left of 10.7 becomes 10.
            var cropOptions = new ObjectOption<string, int, int, int, int>("crop", (int)captureArea.Left, (int)captureArea.Top, (int)captureArea.Width, (int)captureArea.Height);

            // The crop setting is wrapped in a one-element options array and passed as JSON text
            // in otherOptions.
            var baseline = new BaseOptions<object[]>(new object[1]);
            baseline.options[0] = cropOptions;
            desktopCaptureOptions.otherOptions = JsonConvert.SerializeObject(baseline);

            // Only logs a warning for a fractional playback fps; nothing below changes because of
            // it.
            if (this.processing.WorkModePlaybackFps % 1 != 0)
            {
                logger.Warning($"Work mode playback fps is set to {this.processing.WorkModePlaybackFps}, currently only integers are supported, using {(int)this.processing.WorkModePlaybackFps}");
            }

            // The capture fps is truncated and used as a whole-number rate; 2.5 fps becomes 2/1.
            desktopCaptureOptions.framerate.num = workMode ? (int)this.processing.WorkModeCaptureFps : (int)this.processing.TalkModeCaptureFps;
            desktopCaptureOptions.framerate.den = 1;

            options.Desktop = desktopCaptureOptions;
            options.DesktopOut = extraWebcamMpeg;
            // Work mode gets no audio output.
            options.AudioOut = workMode ? null : recordMpeg;

            return options;

        }

        /// <summary>
        /// Runs on a timer thread and moves its work onto the dispatcher. It stops the recorder and
        /// waits, polling every 100 ms for up to 5000 ms, for RecorderState to reach NONE. It then
        /// hands the finished chunk to processing, moves to the next chunk number and publishes
        /// options for the new file.
        /// </summary>
        private void SplitNewChunk(object state)
        {
            dispatcher.Invoke(async () =>
            {
                this.events.GetEvent<UpdateRecordingOptionsEvent>().Publish(new UpdateRecordingOptionsEventArgs(null, !IsWorkMode));
                await UIStateManager.WaitForCondition(() => RecorderState == RecorderStateEnum.NONE, 5000, 100);
                await this.processing.ProcessVideoChunk(segmentCounter, chunkCounter, true, "Research");
                lock (lockObj)
                {
                    Interlocked.Increment(ref chunkCounter);
                }

                this.events.GetEvent<UpdateRecordingOptionsEvent>().Publish(new UpdateRecordingOptionsEventArgs(this.GetInputOptions(this.IsWorkMode, this.CaptureArea), !IsWorkMode));
                // stop counting the duration that the cursor was gone
                if (isWorkMode && isRecording && isTimerRunning)
                {
                    // The span is banked before LastCaptureStarted is reset, so no time is counted
                    // twice or lost at the split.
                    this.workModeElapsedPreviousSegments += DateTime.UtcNow - LastCaptureStarted;
                }
                this.LastCaptureStarted = DateTime.UtcNow;
                await SaveResearchDuration();
            });
        }

        /// <summary>
        /// The chunk timer is the only resource released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            chunkingTimer?.Dispose();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }

}
