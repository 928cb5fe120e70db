/*
 * Code-behind for the sections list view, plus the view model that drives the right panel in
 * redact, highlight and playback use cases. The view model edits a sections collection obtained
 * from the synchronisation service. Outside redact mode it fills that collection with the
 * session's highlight sections whenever the session or project selection changes. Playhead events
 * mark the section under the playhead, and commands select, play or delete sections or switch to
 * the redact or highlight use cases. Confirm sends sections for server redaction in redact or
 * playback mode, or saves them as highlights in highlight mode. Subscriptions made on activation
 * are disposed on deactivation, along with detaching the collection handler.
 */
using DrameDor.Configuration;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Models;
using SharedFunctions;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using This;
using This.Events;
using This.Modularity;
using This.ViewModels;
using static DrameDor.Controls.Dialogs.DialogService.DialogService;

namespace DrameDor.Views
{
    public partial class VideoSectionsListView : System.Windows.Controls.UserControl
    {
        public VideoSectionsListView()
        {
            // Loads the XAML-defined content of the control.
            InitializeComponent();
        }
    }
    /// <summary>
    /// Registered for the three editing and playback use cases, all in the right panel.
    /// </summary>
    [UseCasePart(UseCaseKeys.Redact, RegionKeys.RightPanelRegion, typeof(VideoSectionsListView))]
    [UseCasePart(UseCaseKeys.AddHighlights, RegionKeys.RightPanelRegion, typeof(VideoSectionsListView))]
    [UseCasePart(UseCaseKeys.Playback, RegionKeys.RightPanelRegion, typeof(VideoSectionsListView))]
    public class VideoSectionsListViewModel : ViewModelBase
    {
        private readonly ISynchronisationService sync;
        private readonly IContentService content;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;
        private readonly INotificationService notifications;
        private VideoSectionUIModel currentlyPlayingSection;
        /// <summary>
        /// Tokens created in OnActivate and disposed in OnDeactivate.
        /// </summary>
        private List<SubscriptionToken> subscriptions;
        /// <summary>
        /// Set before the dispatched load and cleared in its finally block, so overlapping calls
        /// are dropped rather than queued.
        /// </summary>
        private Boolean isUpdatingSections;

        public ObservableCollection<ProjectUIWrapper> Projects { get; private set; }
        /// <summary>
        /// For example 3 sections in redact mode gives "3 Redactions"; every other mode uses
        /// "Highlights".
        /// </summary>
        public string ConfirmButtonText => $"{VideoSections.Count} {(IsRedactMode ? "Redactions" : "Highlights")}";
        public bool IsRedactMode { get; set; }
        public bool IsPlaybackMode { get; set; }
        public bool IsHighlightMode { get; set; }
        public bool IsUserProfileMode { get; set; }
        /// <summary>
        /// Confirm is offered only in the two editing modes.
        /// </summary>
        public bool ShowConfirm => IsHighlightMode || IsRedactMode;

        public ObservableCollection<VideoSectionUIModel> VideoSections { get; set; }
        public VideoSectionUIModel CurrentSection { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand ConfirmCommand { get; set; }
        public ICommand DeleteSectionCommand { get; set; }
        public ICommand SectionSelectedCommand { get; set; }
        public ICommand PlaySectionCommand { get; set; }
        public ICommand StartRedactCommand { get; set; }
        public ICommand StartHighlightCommand { get; set; }
        public ICommand ShowTooltipCommand { get; set; }

        /// <summary>
        /// Guards the clear-and-refill of VideoSections in UpdateSectionsList.
        /// </summary>
        private readonly Object videoSectionsLock = new Object();

        public VideoSectionsListViewModel(ISynchronisationService synchronisationService, IContentService contentService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, INotificationService notificationService)
        {
            sync = synchronisationService;
            content = contentService;
            events = eventAggregator;
            this.dispatcher = dispatcher;
            notifications = notificationService;

            CancelCommand = new SimpleCommand(() => CancelAll());
            // Enabled with no sections in highlight mode, so an empty highlight list can still be
            // saved.
            ConfirmCommand = new SimpleCommand(() => ConfirmAll(), () => VideoSections.Any() || IsHighlightMode);
            DeleteSectionCommand = new SimpleCommand(r => DeleteSection(r));
            SectionSelectedCommand = new SimpleCommand(r => SectionSelected(r));
            PlaySectionCommand = new SimpleCommand(r => PlaySection(r));
            ShowTooltipCommand = new SimpleCommand(ShowTooltip);
            // Starting redaction needs a selected session and no edit mode already active.
            StartRedactCommand = new SimpleCommand(() => StartRedact(), () => !IsRedactMode && !IsHighlightMode && sync.GetSelectedSessionId() != Guid.Empty);
            // CanStartHighlight adds the check that the session is an external upload.
            StartHighlightCommand = new SimpleCommand(() => StartHighlight(), CanStartHighlight);
        }

        protected override void OnActivate(UseCasePart part)
        {
            // Mode flags are set before base.OnActivate runs.
            IsRedactMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.Redact;
            IsPlaybackMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.Playback;
            IsHighlightMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.AddHighlights;
            RaisePropertyChanged(nameof(IsRedactMode), nameof(IsPlaybackMode), nameof(IsHighlightMode), nameof(IsUserProfileMode));

            base.OnActivate(part);

            // The collection comes from the synchronisation service; the handler keeps
            // ConfirmButtonText in step with its count.
            VideoSections = sync.GetVideoSectionsEditing();
            VideoSections.CollectionChanged += SectionsChanged;
            subscriptions = new List<SubscriptionToken>()
            {
                events
                    .GetEvent<SectionSelectedEvent>()
                    .Subscribe(SectionSelectionChanged),

                events
                    .GetEvent<SessionSelectionChangedEvent>()
                    .Subscribe((Guid guid) => UpdateSectionsList(guid)),

                events
                    .GetEvent<ProjectSelectedEvent>()
                    .Subscribe(pw => UpdateSectionsList(sync.GetSelectedSessionId())),

                events
                    .GetEvent<PlayheadMovedEvent>()
                    .Subscribe(time => UpdateCurrentlyPlaying(time)),

                events
                    .GetEvent<ChangeEditStateEvent>()
                    .Subscribe(state =>
                     {
                         // A switch back to playback made elsewhere exits without republishing, so
                         // this handler does not publish the event it reacts to.
                         if (state == EditState.Playback)
                         {
                             Exit(false);
                         }
                     }),
            };

            // Redaction starts from an empty list; other modes load the session's saved
            // highlights.
            if (IsRedactMode)
            {
                VideoSections.Clear();
            }
            else
            {
                UpdateSectionsList(sync.GetSelectedSessionId());
            }
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);
            // Detached so the shared collection no longer calls into this deactivated view model.
            VideoSections.CollectionChanged -= SectionsChanged;
            subscriptions.ForEach(s => s.Dispose());
        }

        public VideoSectionUIModel CurrentlyPlayingSection
        {
            get
            {
                return currentlyPlayingSection;
            }
            set
            {
                currentlyPlayingSection = value;
                RaisePropertyChanged("CurrentlyPlayingSection");
            }
        }

        private void ShowTooltip(Object text)
        {
            if (text is String textAsString)
            {
                events.GetEvent<TooltipEvent>().Publish(textAsString);
            }
        }
        private void UpdateCurrentlyPlaying(TimeSpan time)
        {
            // Strict bounds: a section of 1000–5000 ms matches at 3000 ms but not at 1000 or 5000;
            // overlaps resolve to the first in list order, and no match gives null.
            CurrentlyPlayingSection = VideoSections.FirstOrDefault(s => s.StartTime < time.TotalMilliseconds && s.EndTime > time.TotalMilliseconds);
        }

        private void SectionsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset changes the count shown on the confirm button.
            RaisePropertyChanged("ConfirmButtonText");
        }

        private void SectionSelectionChanged(VideoSectionUIModel rm)
        {
            CurrentSection = rm;
            RaisePropertyChanged("CurrentSection");
        }

        private void SectionSelected(Object r)
        {
            if (r is VideoSectionUIModel section)
            {
                events.GetEvent<SectionSelectedEvent>().Publish(section);
                // In playback mode selecting a section also jumps the player to it.
                if (IsPlaybackMode)
                {
                    PlaySection(section);
                }
            }
        }

        private void PlaySection(Object r)
        {
            if (r is VideoSectionUIModel section)
            {
                // The player view model handles this by pulsing SkipToTimestamp to the section's
                // start time.
                events.GetEvent<SkipToTimeEvent>().Publish(section);
            }
        }

        private void DeleteSection(Object r)
        {
            if (r is VideoSectionUIModel section)
            {
                VideoSections.Remove(section);
            }
        }

        private void CancelAll()
        {
            // With no sections there is nothing to lose, so it exits without asking.
            if (!VideoSections.Any())
            {
                Exit();
            }
            else
            {
                DialogResult result = DialogService.OpenDialog("Warning", Glossary.BackDialogWarning, DialogResult.Yes, DialogResult.No);
                if (result.Equals(DialogResult.Yes))
                {
                    Exit();
                }
            }
        }

        /// <summary>
        /// publishEvent is false only when called from the ChangeEditStateEvent handler.
        /// </summary>
        private void Exit(Boolean publishEvent = true)
        {
            if (publishEvent)
            {
                events.GetEvent<ChangeEditStateEvent>().Publish(EditState.Playback);
            }
            VideoSections.Clear();
            // Returns to the playback use case for the currently selected project.
            Manager.GetUseCase(UseCaseKeys.Playback).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId()));
        }

        private async Task ConfirmAll()
        {
            // Playback mode also goes through the redaction confirmation.
            if (IsRedactMode || IsPlaybackMode) {
                DialogResult result = DialogService.OpenDialog(
                    "Warning",
                    "This action will remove all video and sound in the marked regions. This can NOT be undone. \n(Published content will be redacted when the project is updated) \n\nAre you sure?",
                    DialogResult.Yes,
                    DialogResult.No
                );
                // A null dialog result is treated like No.
                if (result?.Equals(DialogResult.Yes) == true)
                {
                    UseCase processing = Manager.GetUseCase(UseCaseKeys.GenericProcessing);
                    processing.Activate("Redaction is being processed on the server, this can take a few minutes");
                    // Raising the modal flag hides the video player while the server processes the
                    // redaction.
                    events.GetEvent<ModalPromptToggledEvent>().Publish(true);
                    try
                    {
                        await content.Redact(VideoSections.ToList());

                    } catch (InvalidOperationException e)
                    {
                        // Only InvalidOperationException is caught; the modal and processing
                        // screen are closed and the sections are kept so the user can retry.
                        notifications.Notify("Redact failed", NotificationType.Failure, e.InnerException?.Message, e, false);
                        events.GetEvent<ModalPromptToggledEvent>().Publish(false);
                        processing.Deactivate();
                        return;
                    }
                    // After success the list is cleared before switching back to playback.
                    VideoSections.Clear();
                    events.GetEvent<ModalPromptToggledEvent>().Publish(false);
                    events.GetEvent<ChangeEditStateEvent>().Publish(EditState.Playback);
                    processing.Deactivate();
                    Manager.GetUseCase(UseCaseKeys.Playback).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId()));
                }
            }
            // A separate check, not an else, so it runs independently of the redaction branch.
            if (IsHighlightMode)
            {
                // The whole current list is saved, replacing the session's highlights with what is
                // shown, possibly an empty list.
                content.SaveHighlightSections(sync.GetSelectedSessionId(), VideoSections.ToList());
                events.GetEvent<ChangeEditStateEvent>().Publish(EditState.Playback);
                Manager.GetUseCase(UseCaseKeys.Playback).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId()));
            }
        }
        
        private void StartRedact()
        {
            Manager.GetUseCase(UseCaseKeys.Redact).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId()));
            events.GetEvent<ChangeEditStateEvent>().Publish(EditState.Redact);
        }
        
        private void StartHighlight()
        {
            Manager.GetUseCase(UseCaseKeys.AddHighlights).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId()));
            events.GetEvent<ChangeEditStateEvent>().Publish(EditState.Highlight);
        }

        private void UpdateSectionsList(Guid sessionId)
        {
            if (isUpdatingSections)
            {
                return;
            }

            // In redact mode the user-marked sections must not be overwritten by saved highlights.
            if (IsRedactMode)
            {
                return;
            }
            isUpdatingSections = true;

            dispatcher.Invoke(async () =>
            {
                try
                {
                    // Sections are ordered by start time, which UpdateCurrentlyPlaying relies on
                    // when overlaps occur.
                    var sections = (await content.GetHighlightSections(sessionId)).OrderBy(v => v.StartTime);
                    lock (videoSectionsLock)
                    {
                        VideoSections.Clear();
                        VideoSections.AddRange(sections);
                    }
                    // Mode notifications are raised again after the list is refilled.
                    RaisePropertyChanged(nameof(IsRedactMode), nameof(IsPlaybackMode), nameof(IsHighlightMode), nameof(IsUserProfileMode));
                }
                finally
                {
                    isUpdatingSections = false;
                }
            });
        }

        private Boolean CanStartHighlight()
        {
            if(!IsRedactMode && !IsHighlightMode && sync.GetSelectedSessionId() != Guid.Empty)
            {
                // Highlighting is allowed only for externally uploaded sessions; an unknown
                // session gives false.
                return content.GetSession(sync.GetSelectedSessionId())?.IsExternalUpload ?? false;
            }

            return false;
        }
    }
}
