/*
 * Drives the record buttons of the merchandise setup use cases through a UI state machine with
 * four states: VideoBioRecord, TalkMode, ReviewNewVideoBio and VideoBioPlayback. Activation
 * chooses the starting state, switches the matching record or playback use case (tutorial or
 * normal), sets file and chunk names and watches webcam changes. Starting publishes capture
 * options for one file in the Segment001 processing folder and starts the talk timer; stopping, by
 * button or timer, processes that file as a chunk and switches to playback for review. Confirming
 * makes the video official and announces it through events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Serilog;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using SharpPlayer;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.UIStateMachine;
using DrameDor.Utils;
using Application = System.Windows.Application;
using WindowState = System.Windows.WindowState;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.MerchandiseSetup, RegionKeys.RecordButtonsRegion, typeof(RecordButtonsView))]
    [UseCasePart(UseCaseKeys.MerchandiseSetupTutorial, RegionKeys.RecordButtonsRegion, typeof(RecordButtonsView))]
    public class VideoBioRecordButtonsViewModel : RecordButtonsViewModelBase
    {
        private readonly CaptureService capture;
        private readonly ProcessingService processing;
        private readonly IContentService content;
        private readonly HardwareService hardware;
        /// <summary>
        /// Used only to minimise the main window.
        /// </summary>
        private readonly WindowWrapper<MainWindow> window;

        public bool IsMerchandiseMode { get; set; }

        private bool isTutorialMode;

        private string processingDirectoryPath;
        private string fileName;
        private string chunkTitle;

        public ICommand MinimiseCommand { get; set; }

        /// <summary>
        /// False when no webcam is selected or the selected one is an error device; StartHighlight
        /// carries this check.
        /// </summary>
        public bool HasWebcam => hardware.SelectedWebcam?.IsErrorDevice == false;

        public VideoBioRecordButtonsViewModel(CaptureService captureService, ProcessingService processingService, IContentService contentService, IEventAggregator eventAggregator, UIStateManager stateManager, IConfigService configService, HardwareService hardwareService, WindowWrapper<MainWindow> window, ILogger logger) : base(eventAggregator, stateManager, captureService, configService, logger)
        {
            capture = captureService;
            this.window = window;
            processing = processingService;
            content = contentService;
            hardware = hardwareService;
            MinimiseCommand = new SimpleCommand(OnMinimise);
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            isTutorialMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.MerchandiseSetupTutorial;

            UseCaseKeys key = (UseCaseKeys) part.UseCase.Key;
            IsMerchandiseMode = key == UseCaseKeys.MerchandiseSetup || key == UseCaseKeys.MerchandiseSetupTutorial;

            // Tutorial starts in recording, other modes in playback of the existing video; the
            // state name given to Initialise matches the use case activated beside it. Faults from
            // the activation task are only logged.
            if (isTutorialMode)
            {
                ActivateCaptureMode().ContinueWith(ex =>
                    logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
                StateManager.Initialise(InitStates(), "VideoBioRecord");
            }
            else
            {
                ActivatePlaybackMode(true).ContinueWith(ex =>
                    logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
                StateManager.Initialise(InitStates(), "VideoBioPlayback");
            }

            // Both use cases this part is registered for count as merchandise mode, so here the
            // talk limit is always set to 15.
            if (IsMerchandiseMode)
            {
                talkLimit = 15;
            }

            // Read later by GetInputOptions and StopRecording, so they must be set before
            // recording starts.
            fileName = IsMerchandiseMode ? "Merchandise.mp4" : "VideoBio.mp4";
            chunkTitle = IsMerchandiseMode ? "Merchandise Video" : "Video Bio";

            // All recordings from this view go to the same file inside this folder.
            processingDirectoryPath = Path.Combine(processing.ProcessingDirectory, "Segment001");

            // Any hardware change re-runs the webcam check; the token goes into the base class's
            // subscriptionTokens list.
            subscriptionTokens.Add(events.GetEvent<HardwareChangedEvent>().Subscribe(d =>
            {
                CheckWebcam(d.Device);
            }));

            CanMinimise = false;

            CheckWebcam(hardware.SelectedWebcam);
        }

        /// <summary>
        /// Non-webcam devices and null are ignored. Refreshing HasWebcam and requerying commands
        /// lets the start button's HasWebcam check update.
        /// </summary>
        private void CheckWebcam(IHardwareDevice device)
        {
            if (device is WebcamInfo)
            {
                RaisePropertyChanged(() => HasWebcam);
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private async Task StartRecording()
        {
            // Only gives the method an async body with nothing awaited otherwise.
            await Task.CompletedTask;

            processing.EnsureHiddenDirectoryExists(processingDirectoryPath);

            // Published with true here; StopRecording and the TalkMode Retake publish null with
            // false.
            events.GetEvent<UpdateRecordingOptionsEvent>().Publish(new UpdateRecordingOptionsEventArgs(GetInputOptions(), true));

            StartTimer();
        }

        /// <summary>
        /// Video and audio outputs point at the same file path. Needs both a selected webcam and a
        /// selected microphone, since each one's Info is read unguarded.
        /// </summary>
        private RecordOptions GetInputOptions()
        {
            OutOptionHandle video = new OutOptionHandle();
            video.init();
            video.type = 0;
            video.sourcesID[0] = 0;
            video.width = 640;
            video.height = 480;
            video.format = "bgr24";
            video.outType = 2;
            video.fileName = Path.Combine(processingDirectoryPath, fileName);

            OutOptionHandle audio = new OutOptionHandle();
            audio.init();
            audio.sourcesID[0] = 0;
            audio.outType = 1;
            audio.fileName = Path.Combine(processingDirectoryPath, fileName);

            RecordOptions options = new RecordOptions()
            {
                Webcam = hardware.SelectedWebcam.Info,
                Microphone = hardware.SelectedMicrophone.Info,
                CameraOut = video,
                AudioOut = audio
            };

            return options;
        }

        /// <summary>
        /// Deactivates both record use cases whatever the mode, stops the timer and waits a second
        /// before processing; with abort true the recording is left unprocessed.
        /// </summary>
        private async Task StopRecording(bool abort = false)
        {
            events.GetEvent<UpdateRecordingOptionsEvent>().Publish(new UpdateRecordingOptionsEventArgs(null, false));
                    
            Manager.GetUseCase(UseCaseKeys.MerchandiseRecord).Deactivate();
            Manager.GetUseCase(UseCaseKeys.MerchandiseRecordTutorial).Deactivate();

            StopTimer();

            await Task.Delay(1000);

            if (!abort)
            {
                await processing.ProcessVideoChunk(1, 1, false, chunkTitle, IsMerchandiseMode ? ChunkTypeEnum.Merchandise : ChunkTypeEnum.VideoBio);
            }
        }

        private async Task ActivateCaptureMode()
        {
            await Task.CompletedTask;

            // Swaps the playback use case for the record one of the same mode; the record use case
            // gets SetSyncPoint as its callback.
            UseCaseKeys deactivate = isTutorialMode ? UseCaseKeys.MerchandisePlaybackTutorial : UseCaseKeys.MerchandisePlayback;
            UseCaseKeys activate = isTutorialMode ? UseCaseKeys.MerchandiseRecordTutorial : UseCaseKeys.MerchandiseRecord;
            Manager.GetUseCase(deactivate).Deactivate();
            Manager.GetUseCase(activate).Activate(new Action<DateTime>(SetSyncPoint));
        }

        private async Task ActivatePlaybackMode(bool ignoreNew = false)
        {
            UseCaseKeys deactivate = isTutorialMode ? UseCaseKeys.MerchandiseRecordTutorial : UseCaseKeys.MerchandiseRecord;
            UseCaseKeys activate = isTutorialMode ? UseCaseKeys.MerchandisePlaybackTutorial : UseCaseKeys.MerchandisePlayback;

            // The video is fetched before the swap, so the playback use case is activated with the
            // current video, which may be null.
            LocalChunk video = await content.GetMerchandiseVideo(ignoreNew);
            Manager.GetUseCase(deactivate).Deactivate();
            Manager.GetUseCase(activate).Activate(video);
        }

        protected override void TimerFinished()
        {
            base.TimerFinished();

            // When the talk timer expires, takes the same transition as the End recording button
            // if the current state allows it; otherwise nothing happens.
            if (StateManager.CanTransition("StopHighlight"))
            {
                StateManager.Transition("StopHighlight")
                    .ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
            }            
        }

        private void SetSyncPoint(DateTime time)
        {
            logger.Debug($"Video sync point set {time}");
            // TryAdd does not overwrite, so the first time stored under key 0 is kept and later
            // calls leave it unchanged.
            capture.CaptureSyncPoints.TryAdd(0, time);            
        }

        /// <summary>
        /// Each transition names its trigger, action, target state and label. VideoBioRecord goes
        /// to TalkMode via StartHighlight; TalkMode loops on Retake or goes to ReviewNewVideoBio
        /// via StopHighlight; ReviewNewVideoBio goes to VideoBioPlayback via ConfirmVideoBio or
        /// back to VideoBioRecord via Trash; VideoBioPlayback goes to VideoBioRecord via Retake.
        /// </summary>
        protected override UIState[] InitStates()
        {
            List<UIState> states = new List<UIState>();
            states.Add(new UIState("VideoBioRecord", new UIStateTransition("StartHighlight", StartRecording, "TalkMode", "Start recording video", true, () => HasWebcam)));
            states.Add(new UIState("VideoBioPlayback", new UIStateTransition("Retake", ActivateCaptureMode, "VideoBioRecord", $"Record new {(IsMerchandiseMode ? "merchandise video" : "video bio")}")));
            states.Add(new UIState("TalkMode", new UIStateTransition("Retake", async () =>
            {
                // Stops the current capture and timer, pauses half a second, then starts a fresh
                // recording into the same file.
                events.GetEvent<UpdateRecordingOptionsEvent>().Publish(new UpdateRecordingOptionsEventArgs(null, false));
                StopTimer();
                await Task.Delay(500);
                
                await StartRecording();
            }, "TalkMode", "Restart recording"),
                new UIStateTransition("StopHighlight", async () =>
            {
                await StopRecording();
                await ActivatePlaybackMode();
            }, "ReviewNewVideoBio", "End recording")));
            states.Add(new UIState("ReviewNewVideoBio", new UIStateTransition("ConfirmVideoBio", async () =>
            {
                if (IsMerchandiseMode)
                {
                    await content.ConfirmNewMerchandiseVideo();
                }
                else
                {
                    await content.ConfirmNewVideoBio();
                }

                // Playback is reactivated after confirming so it shows the confirmed video;
                // DoSaveVideoBioEvent then makes the settings view recheck its validation.
                await ActivatePlaybackMode();

                events.GetEvent<ChunkUploadingFinishedEvent>().Publish(IsMerchandiseMode ? await content.GetMerchandiseVideo() : await content.GetVideoBio());
                events.GetEvent<DoSaveVideoBioEvent>().Publish(true);
            }, "VideoBioPlayback", $"Make this my official {(IsMerchandiseMode ? "merchandise video" : "video bio")}"),
                new UIStateTransition("Trash", async () =>
            {
                await ActivateCaptureMode();
            }, "VideoBioRecord", "Delete this video")
                ));

            return states.ToArray();
        }

        private void OnMinimise()
        {
            window.WindowInstance.WindowState = WindowState.Minimized;
        }
    }
}
