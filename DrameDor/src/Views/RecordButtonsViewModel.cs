/*
 * Drives the recording toolbar of a session as a UI state machine: each button click names a
 * transition, and InitStates maps every transition to an async action and a target state.
 * Activation shows the record window, starts capture initialisation and subscribes to
 * region-selection, rename, timer, state-change and authentication-failure events, whose handlers
 * also trigger transitions. Transition actions switch CaptureService between work-mode and
 * talk-mode capture, end or discard segments, toggle the fake webcam and region overlays, and
 * activate use cases such as Recording, HighlightNamePrompt, Playback and Login. The shared
 * captureArea is reset to the whole monitor for work mode and may be narrowed by a crop selection
 * before talk mode.
 */
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Configuration;
using DrameDor.Controls;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using DrameDor.UIStateMachine;
using DrameDor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Serilog;
using SharpPlayer;
using DialogResult = DrameDor.Controls.Dialogs.DialogService.DialogResult;
using System.Windows.Input;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.Session, RegionKeys.RecordButtonsRegion, typeof(RecordButtonsView))]
    public class RecordButtonsViewModel : RecordButtonsViewModelBase
    {
        private readonly CaptureService capture;
        private readonly ISynchronisationService sync;
        private readonly WindowWrapper<RecordWindow> window;
        private readonly HardwareService hardware;
        private readonly IContentService content;
        private readonly IDispatcherWrapper dispatcher;

        /// <summary>
        /// Rectangle passed to every StartCapture call: either the full area of the monitor after
        /// ResetCaptureArea, or a crop selection scaled by that monitor's Scaling.
        /// </summary>
        private Rect captureArea;

        /// <summary>
        /// Set by Reauthorise so that only the first AuthenticationFailedEvent starts the
        /// pause-and-login sequence; nothing in this class clears it.
        /// </summary>
        private bool isReauthenticating;

        public RecordButtonsViewModel(CaptureService captureService, ISynchronisationService synchronisationService, IEventAggregator eventAggregator,
            WindowWrapper<RecordWindow> window, IConfigService configService, UIStateManager stateManager, HardwareService hardwareService, IContentService contentService,
            IDispatcherWrapper dispatcher, ILogger logger) : base(eventAggregator, stateManager, captureService, configService, logger)
        {
            capture = captureService;
            sync = synchronisationService;
            this.window = window;
            this.hardware = hardwareService;
            this.content = contentService;
            this.dispatcher = dispatcher;
            // The state table from InitStates is loaded with "Initial" as the starting key;
            // OnActivate resets the manager again on every activation.
            StateManager.Initialise(InitStates(), "Initial");
            MinimiseCommand = new SimpleCommand(OnMinimise);
        }

        public ICommand MinimiseCommand { get; set; }
        public bool HasWebcam => true;

        #region Overrides of ViewModelBase

        /// <summary>
        /// Each activation resets the state machine, starts from the full-monitor capture area and
        /// brings the record window forward. Capture initialisation is started without being
        /// awaited, so a faulted Init is only logged.
        /// </summary>
        protected override void OnActivate(UseCasePart part)
        {
            StateManager.Reset();
            base.OnActivate(part);
            ResetCaptureArea();
            CanMinimise = true;
            window.WindowInstance.Show();
            window.WindowInstance.Activate();
            capture.Init().ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);

            // The base OnDeactivate disposes the tokens held in this list. Rename results run
            // OnNameSelected, and its faults are logged instead of being thrown back into the
            // event publisher.
            subscriptionTokens = new List<SubscriptionToken>
            {
                events.GetEvent<TalkModeTimerElapsedEvent>().Subscribe(OnWebcamStop),
                events.GetEvent<ScreenRegionSelectedEvent>().Subscribe(a => OnScreenRegionSelected(a.Area, a.AreaId)),
                events.GetEvent<UIStateChangedEvent>().Subscribe(StateChanged),
                events.GetEvent<RenameCompletedEvent>().Subscribe(a => OnNameSelected(a).ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted)),
                events.GetEvent<AuthenticationFailedEvent>().Subscribe(o=>
                {
                    // Later authentication failures are ignored while the first reauthorisation is
                    // in progress.
                    if (!isReauthenticating)
                    {
                        Reauthorise();
                    }

                })
            };

            // The Recording use case starts inactive. StartWorkModeCapture activates it, and Pause
            // or Back deactivate it again.
            Manager.GetUseCase(UseCaseKeys.Recording).Activate(false);
        }

        private void OnMinimise()
        {
            window.WindowInstance.WindowState = WindowState.Minimized;
        }

        private void OnButtonClicked(object arg)
        {
            if (arg is string state && StateManager.CanTransition(state))
            {
                StateManager.Transition(state).ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                logger.Warning($"Ignored button click with argument {arg}, current state is {StateManager.CurrentState}");
            }
        }

        /// <summary>
        /// Used by Abort from Initial and by ConfirmRename from RenameSession. Upload tracking is
        /// awaited before the record window is hidden and the main window is shown. The session is
        /// finalised before Playback opens the selected project's wrapper at high network priority.
        /// </summary>
        private async Task ExitToEditMode()
        {
            await content.TrackSessionUploaded(sync.GetSelectedSessionId());
            window.WindowInstance.Hide();
            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Activate();
            content.FinaliseSession(sync.GetSelectedSessionId());
            Manager.GetUseCase(UseCaseKeys.Playback).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId(), NetworkBufferService.Priority.High));
        }

        /// <summary>
        /// Reacts only to notifications from this view model's own manager, so that bindings to
        /// CurrentState refresh.
        /// </summary>
        private void StateChanged(UIStateManager manager)
        {
            if (manager == StateManager)
            {
                RaisePropertyChanged("CurrentState");
            }
        }

        /// <summary>
        /// Handles a finished or cancelled selection by first hiding that region's overlay. For the
        /// crop region a default Rect means no crop and restores the full monitor; any other rect
        /// becomes the new capture area. For the focus region nothing changes here apart from
        /// hiding the overlay.
        /// </summary>
        private void OnScreenRegionSelected(Rect rect, ScreenRegionEnum areaId)
        {
            events.GetEvent<ShowScreenRegionSelectionEvent>().Publish(new ShowScreenRegionSelectionEventArgs(areaId, false, false));
            if (areaId == ScreenRegionEnum.CropRegion)
            {
                if (rect == default)
                {
                    ResetCaptureArea();
                }
                else
                {
                    // Selection coordinates are scaled to the monitor's pixel space, falling back
                    // to the first connected monitor when none is selected.
                    captureArea = GetScaledPosition(rect, hardware.SelectedMonitor ?? (MonitorInfo)hardware.ConnectedMonitors.First());
                }
            }

            // EndRegionSelect exists only in Cropping and Focusing, so the machine returns to
            // HighlightPrepare only when a selection was in progress.
            if (StateManager.CanTransition("EndRegionSelect"))
            {
                StateManager.Transition("EndRegionSelect").ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);
                RaisePropertyChanged("CurrentState");
            }
        }

        /// <summary>
        /// Multiplies every coordinate by the monitor scaling. For example, with Scaling 1.5 the
        /// rect (100, 50, 200, 100) becomes (150, 75, 300, 150); with a scale of exactly 1 the rect
        /// is returned as is.
        /// </summary>
        private static Rect GetScaledPosition(Rect rect, MonitorInfo monitor)
        {
            var scale = monitor.Scaling;
            if (scale == 1)
            {
                return rect;
            }

            return new Rect(rect.Left * scale, rect.Top * scale, rect.Width * scale, rect.Height * scale);
        }

        /// <summary>
        /// Opens the overlay with both flags true. OnScreenRegionSelected publishes the same event
        /// with false, false, and HideRegions uses false, true.
        /// </summary>
        private void BeginRegionSelection(ScreenRegionEnum regionId)
        {
            events.GetEvent<ShowScreenRegionSelectionEvent>().Publish(new ShowScreenRegionSelectionEventArgs(regionId, true, true));
        }

        private void StartFakeWebcam()
        {
            events.GetEvent<ShowFakeWebcamEvent>().Publish(true);
        }

        private void HideFakeWebcam()
        {
            events.GetEvent<ShowFakeWebcamEvent>().Publish(false);
        }

        /// <summary>
        /// Resets to the full monitor before starting, so a crop made for a highlight does not
        /// carry into work-mode capture. The first StartCapture argument is true here and false in
        /// StartTalkMode.
        /// </summary>
        private async Task StartWorkModeCapture()
        {
            ResetCaptureArea();
            await Task.CompletedTask;
            logger.Debug("Desktop capture turned on");
            Manager.GetUseCase(UseCaseKeys.Recording).Activate(true);
            capture.StartCapture(true, captureArea);

        }

        /// <summary>
        /// The flag is passed straight to CaptureService; every caller in this class uses the
        /// default of true.
        /// </summary>
        private async Task StopCapture(bool saveResearchDuration = true)
        {
            logger.Debug("Desktop capture turned off");
            await capture.StopCapture(saveResearchDuration);
        }

        /// <summary>
        /// Captures with the current captureArea, which may be a crop set in HighlightPrepare, and
        /// starts the base countdown that ends talk mode when the limit is reached.
        /// </summary>
        private async Task StartTalkMode()
        {
            await Task.CompletedTask;
            // Start talk with webcam mode
            capture.StartCapture(false, captureArea);
            StartTimer();
        }

        /// <summary>
        /// Capture is stopped before the countdown; StopHighlight, Trash and Retake in TalkMode all
        /// use this.
        /// </summary>
        private async Task EndTalkMode()
        {
            await StopCapture();
            StopTimer();
        }

        private async Task OnNameSelected(string name)
        {
            Manager.GetUseCase(UseCaseKeys.HighlightNamePrompt).Deactivate();
            // In RenameSession the name labels the whole session, and ConfirmRename then leads to
            // ExitToEditMode.
            if (CurrentState.Key == "RenameSession")
            {
                capture.SetSessionName(name);
                await StateManager.Transition("ConfirmRename");
                return;
            }

            // In Renaming, a non-blank name closes the highlight segment under that name before
            // the machine returns to WorkMode. A null, empty or whitespace name discards the
            // highlight through Trash.
            if (!string.IsNullOrWhiteSpace(name))
            {
                await EndSegment(name);
                await StateManager.Transition("ConfirmRename");
            }
            else
            {
                await StateManager.Transition("Trash").ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Called when the talk countdown runs out. StopHighlight exists only in TalkMode, so in
        /// any other state the event is ignored.
        /// </summary>
        private void OnWebcamStop(object a)
        {
            if (StateManager.CanTransition("StopHighlight"))
            {
                a = StateManager.Transition("StopHighlight").ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Opens the name prompt. Its RenameCompletedEvent then reaches OnNameSelected while the
        /// machine is in RenameSession.
        /// </summary>
        private async Task EndSession()
        {
            await Task.CompletedTask;
            logger.Debug("Ending session");
            Manager.GetUseCase(UseCaseKeys.HighlightNamePrompt).ActivatePath(true);
        }

        /// <summary>
        /// First() throws when no monitor is selected and none is connected.
        /// </summary>
        private void ResetCaptureArea()
        {
            var monitor = hardware.SelectedMonitor ?? (MonitorInfo)hardware.ConnectedMonitors.First();
            captureArea = monitor.MonitorArea;
        }

        private void HideRegions()
        {
            events.GetEvent<ShowScreenRegionSelectionEvent>().Publish(new ShowScreenRegionSelectionEventArgs(ScreenRegionEnum.CropRegion, false, true));
            events.GetEvent<ShowScreenRegionSelectionEvent>().Publish(new ShowScreenRegionSelectionEventArgs(ScreenRegionEnum.FocusRegion, false, true));
        }

        /// <summary>
        /// Waits up to 30000 for the recorder to leave RecordActive, then ends the segment whether
        /// or not that wait succeeded.
        /// </summary>
        private async Task EndSegment(string segmentName)
        {
            var stopped = await UIStateManager.WaitForCondition(() => capture.RecorderState != RecorderStateEnum.RecordActive, 30000);
            await capture.EndSegment(segmentName);
        }

        /// <summary>
        /// Runs on the UI dispatcher and loops until the state is Paused. It transitions with Pause
        /// whenever that is allowed and otherwise polls every 500 ms, so work-mode capture is
        /// stopped and the Research segment is closed before the expiry dialog appears. After that
        /// the Login use case receives the record window, which is hidden in favour of the main
        /// window.
        /// </summary>
        private void Reauthorise()
        {
            isReauthenticating = true;
            dispatcher.Invoke(async () =>
            {
                while (StateManager.CurrentState.Key != "Paused")
                {
                    if (StateManager.CanTransition("Pause"))
                    {
                        await StateManager.Transition("Pause");
                    }
                    else
                    {
                        await Task.Delay(500);
                    }
                }
                DialogService.OpenDialog("Error", "Your login session has expired, click ok to renew it",
                    DialogResult.Ok);
                Manager.GetUseCase(UseCaseKeys.Login).Activate(this.window);
                window.WindowInstance.Hide();
                Application.Current.MainWindow.Show();
                Application.Current.MainWindow.Focus();
            });
        }

        /// <summary>
        /// Each UIState lists its allowed transitions as key, async action, target state, button
        /// label and a flag. Main path: Initial, then StartSession to WorkMode,
        /// StartHighlightPreparation to HighlightPrepare, StartHighlight to TalkMode, StopHighlight
        /// to Renaming, and ConfirmRename back to WorkMode. Exit leads to RenameSession and then to
        /// None. Trash and Retake reuse the same keys in TalkMode and Renaming with different
        /// actions.
        /// </summary>
        protected override UIState[] InitStates()
        {
            var states = new List<UIState>();
            states.Add(new UIState("Initial", new UIStateTransition("StartSession", StartWorkModeCapture, "WorkMode", "Start recording", true),
                new UIStateTransition("Abort", async () => { await ExitToEditMode(); }, "Initial", "Cancel", true)));
            states.Add(new UIState("Paused",
                new UIStateTransition("Resume", StartWorkModeCapture, "WorkMode", "Resume capture", true)
                ));
            states.Add(new UIState("WorkMode",
                new UIStateTransition("Pause", async () =>
                    {
                        // Capture must stop before the Research segment is ended, because
                        // EndSegment waits for the recorder to leave RecordActive.
                        await StopCapture();
                        await EndSegment("Research");
                        Manager.GetUseCase(UseCaseKeys.Recording).Activate(false);
                    }, "Paused",
                    "Pause capture", true),
                new UIStateTransition("StartHighlightPreparation", async () =>
                    {
                        await Task.CompletedTask;
                        // Pauses the capture service's own timer while the highlight is being set
                        // up; CancelHighlight restarts it.
                        capture.StopTimer();
                        StartFakeWebcam();
                    },
                    "HighlightPrepare", "Set up Highlight", true),
                new UIStateTransition("Exit", async () =>
                {
                    await StopCapture();
                    await EndSegment("Research");
                    // Capture ends and the Research segment is closed before the session-name
                    // prompt opens.
                    await EndSession();
                },"RenameSession", "Exit recording mode", true)));
            states.Add(new UIState("Cropping",
                new UIStateTransition("EndRegionSelect", async () => { await Task.CompletedTask; }, "HighlightPrepare", "Cancel region selection", true),
                new UIStateTransition("CancelRegionSelect", async () =>
                {
                    // Cancelling a crop reuses the selection handler with a default Rect, which
                    // restores the full-monitor capture area.
                    OnScreenRegionSelected(default, ScreenRegionEnum.CropRegion);
                    await Task.CompletedTask;
                }, "HighlightPrepare", "Cancel region selection", true)));
            states.Add(new UIState(UIStateKeys.Focusing,
                new UIStateTransition("EndRegionSelect", async () => { await Task.CompletedTask; }, "HighlightPrepare", "Cancel region selection", true),
                new UIStateTransition("CancelRegionSelect", async () =>
                {
                    OnScreenRegionSelected(default, ScreenRegionEnum.FocusRegion);
                    await Task.CompletedTask;
                }, "HighlightPrepare", "Cancel region selection", true)));
            states.Add(new UIState("HighlightPrepare",
                new UIStateTransition("CancelHighlight", async () =>
                {
                    await Task.CompletedTask;
                    capture.StartTimer();
                    HideRegions();
                    HideFakeWebcam();
                }, "WorkMode", "Cancel highlight", true),
                new UIStateTransition("StartHighlight", async () =>
                    {
                        // The fake webcam preview is hidden before capture stops. The Research
                        // segment is then ended without being awaited, and talk mode starts only
                        // if the recorder left RecordActive within 20000.
                        HideFakeWebcam();
                        await Task.Delay(100);
                        await StopCapture();
                        var camera = await UIStateManager.WaitForCondition(() => capture.RecorderState != RecorderStateEnum.RecordActive, 20000);
                        capture.EndSegment("Research").ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);
                        HideFakeWebcam();
                        if (camera)
                        {
                            await StartTalkMode();
                        }
                    },
                    "TalkMode", "Record highlight", true),
                new UIStateTransition("SetCrop", async () =>
                    {
                        await Task.CompletedTask;
                        BeginRegionSelection(ScreenRegionEnum.CropRegion);
                    },
                    "Cropping", "Crop highlight area", true),
                new UIStateTransition("SetFocus", async () =>
                    {
                        await Task.CompletedTask;
                        BeginRegionSelection(ScreenRegionEnum.FocusRegion);
                    },
                    UIStateKeys.Focusing, "Focus highlight area", true)));
            states.Add(new UIState("TalkMode",
                new UIStateTransition("StopHighlight", async () =>
                    {
                        await EndTalkMode();
                        // Opens the highlight name prompt; OnNameSelected then chooses between
                        // ConfirmRename and Trash.
                        Manager.GetUseCase(UseCaseKeys.HighlightNamePrompt).Activate(false);
                    }, "Renaming",
                    "End highlight", true),
                new UIStateTransition("Trash", async () =>
                {
                    // Restores the full-monitor area and discards the unfinished highlight before
                    // work-mode capture resumes.
                    ResetCaptureArea();
                    await EndTalkMode();
                    HideRegions();
                    await capture.ClearCurrentSegment();
                    await StartWorkModeCapture();
                }, "WorkMode", "Cancel and delete highlight", true),
                new UIStateTransition("Retake", async () =>
                {
                    await EndTalkMode();
                    // The cleared segment is re-recorded in place, keeping the current crop and
                    // restarting the countdown.
                    await capture.ClearCurrentSegment();
                    await StartTalkMode();
                },
                    "TalkMode", "Restart highlight", true)));
            states.Add(new UIState("Renaming",
                new UIStateTransition("ConfirmRename", async () =>
                {
                    await StartWorkModeCapture();
                    HideRegions();
                }, "WorkMode",
                    "Confirm highlight name", true),
                new UIStateTransition("Trash", async () =>
                {
                    // Closes the name prompt because the highlight is discarded without being
                    // named.
                    Manager.GetUseCase(UseCaseKeys.HighlightNamePrompt).Deactivate();
                    HideRegions();
                    await capture.ClearCurrentSegment();
                    await StartWorkModeCapture();
                }, "WorkMode", "Delete highlight", true),
                new UIStateTransition("Retake", async () =>
                    {
                        Manager.GetUseCase(UseCaseKeys.HighlightNamePrompt).Deactivate();
                        await capture.ClearCurrentSegment();
                        // Unlike StartHighlight, this waits for the recorder to report Ready, not
                        // only to leave RecordActive, before recording again.
                        var camera = await UIStateManager.WaitForCondition(() => capture.RecorderState == RecorderStateEnum.Ready, 20000);
                        if (camera)
                        {
                            await StartTalkMode();
                        }
                    },
                    "TalkMode",
                    "Re-record highlight", true)));
            states.Add(new UIState("RenameSession",
                new UIStateTransition("ConfirmRename", async () => { await ExitToEditMode();}, "None", "Confirm session name",
                    true), new UIStateTransition("Back", async () =>
                    {
                        await Task.CompletedTask;
                        // Goes back to Paused with the Recording use case inactive, so Resume
                        // restarts work-mode capture.
                        Manager.GetUseCase(UseCaseKeys.Recording).Activate(false);
                        Manager.GetUseCase(UseCaseKeys.HighlightNamePrompt).Deactivate();
                    }, "Paused",
                    "Return to record mode", true)));
            // Terminal state with no transitions, reached once the session name is confirmed.
            states.Add(new UIState("None"));

            return states.ToArray();
        }

        #endregion Overrides of ViewModelBase
    }
}
