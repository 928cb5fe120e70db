/*
 * Backs the central project screen for the redact, add-highlights and playback use cases, holding
 * the active project, its ordered session list and the chunk array fed to the video player.
 * OnActivate takes the project from the use case parameter, builds the sessions, reads the
 * selected session id from the synchronisation service and loads that session's chunks through
 * RefreshPlayer. Later session choices arrive as SessionSelectionChangedEvent and reload the
 * player through the dispatcher, while ProjectUpdatedEvent from other senders reloads or clears
 * the project. Renames and session deletions are saved through the content service and broadcast
 * as ProjectUpdatedEvent with this instance as sender. Visibility properties are computed on read
 * from the project and VideoPlaybackSource, so every state change is followed by the matching
 * property-changed notifications.
 */
using MainDBEntities.Models;
using Microsoft.WindowsAPICodePack.Shell;
using Serilog;
using Microsoft.Extensions.Logging;
using SharedFunctions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using static DrameDor.Services.NetworkBufferService;
using DrameDor.Views;

namespace DrameDor.Views
{
    /// <summary>
    /// The same ProjectView is registered in the central region for all three use cases, so one
    /// class serves them and OnActivate tells them apart by the use case key.
    /// </summary>
    [UseCasePart(UseCaseKeys.Redact, RegionKeys.CentralRegion, typeof(ProjectView))]
    [UseCasePart(UseCaseKeys.AddHighlights, RegionKeys.CentralRegion, typeof(ProjectView))]
    [UseCasePart(UseCaseKeys.Playback, RegionKeys.CentralRegion, typeof(ProjectView))]
    public class ProjectViewModel : ViewModelBase
    {
        /// <summary>
        /// Chunks of the selected session sorted by segment, then chunk index; null until
        /// RefreshPlayer runs with a non-empty id, which PlayerVisibility and the tooltips treat as
        /// no video.
        /// </summary>
        public LocalChunk[] VideoPlaybackSource { get; private set; }
        /// <summary>
        /// Guid.Empty when no project is loaded.
        /// </summary>
        public Guid ProjectId => project?.Project.ProjectId ?? Guid.Empty;
        public List<SessionUIWrapper> ProjectSessions { get; private set; }
        public SessionUIWrapper Session { get; set; }
        public Guid SelectedSessionId { get; set; }
        public ICommand DeleteSession { get; set; }
        public ICommand OpenProjectPageCommand { get; set; }
        public ICommand CopyUrlCommand { get; set; }
        public ICommand CopyHtmlCommand { get; set; }
        public ICommand LogOutCommand { get; set; }
        public ICommand NewProjectCommand { get; set; }
        public ICommand ShowTooltipCommand { get; set; }
        public ICommand EditProjectNameCommand { get; set; }
        public ICommand OpenLocalPreviewPageCommand { get; set; }
        public ICommand OpenPreviewPageCommand { get; set; }
        public ICommand OpenLocalProjectPageCommand { get; set; }
        public Visibility NoProjectsVisibility { get; private set; }
        public string NoProjectsMessage { get; private set; }
        public string ProjectPageUrl => project?.ProjectPageUrl;
        public string WidgetUrl => project?.WidgetUrl;
        public Visibility PublishedVisibility => (project?.Project.IsPublished ?? false) ? Visibility.Visible : Visibility.Collapsed;
        public int TotalDuration { get; set; }
        public int GridDivider { get; set; }
        /// <summary>
        /// Tutorial mode counts as having a project, so project content shows even while project is
        /// null.
        /// </summary>
        public bool HasProject => project != null || IsTutorialMode;
        public bool IsTutorialMode { get; set; } = false;
        public Visibility DebugContentVisibility { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Set in OnActivate and replaced or cleared in OnProjectUpdated; the commands built in the
        /// constructor and the Title setter dereference it without a null check, so they require a
        /// loaded project.
        /// </summary>
        private ProjectUIWrapper project;
        private readonly IContentService content;
        private readonly ISynchronisationService sync;
        private readonly HardwareService hardware;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;
        private readonly Serilog.ILogger logger;

        public ProjectViewModel(IContentService contentService, ISynchronisationService synchronisationService, HardwareService hardwareService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, Serilog.ILogger logger)
        {
            ProjectSessions = new List<SessionUIWrapper>();
            DeleteSession = new SimpleCommand(DeleteSessionClicked);
            // The four page commands differ only in the flags given to ViewOnline: the local
            // variants pass true first, and the preview variants add a second true.
            OpenProjectPageCommand = new SimpleCommand(() =>
            {
                project.ViewOnline(false);
            });
            CopyUrlCommand = new SimpleCommand(() =>
            {
                project.CopyUrl();
            });
            CopyHtmlCommand = new SimpleCommand(() =>
            {
                project.CopyHtml();
            });
            LogOutCommand = new SimpleCommand(OnLogOut);
            NewProjectCommand = new SimpleCommand(NewProjectClicked);
            ShowTooltipCommand = new SimpleCommand(ShowTooltip);
            EditProjectNameCommand = new SimpleCommand(EditProject);
            OpenLocalPreviewPageCommand = new SimpleCommand(() =>
            {
                project.ViewOnline(true, true);
            });
            OpenPreviewPageCommand = new SimpleCommand(() =>
            {
                project.ViewOnline(false, true);
            });
            OpenLocalProjectPageCommand = new SimpleCommand(() =>
            {
                project.ViewOnline(true);
            });
            content = contentService;
            sync = synchronisationService;
            hardware = hardwareService;
            events = eventAggregator;
            this.dispatcher = dispatcher;
            this.logger = logger;
            // Subscribed in the constructor, so external project updates are handled even before
            // the first activation.
            events.GetEvent<ProjectUpdatedEvent>().Subscribe(OnProjectUpdated);
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);
            // Recomputed after the parameter check, so a parameter that is not a ProjectUIWrapper
            // leaves any earlier project in place.
            NoProjectsVisibility = Visibility.Visible;
            if (part.UseCase.Parameter is ProjectUIWrapper project)
            {
                this.project = project;
                if (this.project != null)
                {
                    InitSessions();
                }
            }
            NoProjectsVisibility = this.project == null ? Visibility.Visible : Visibility.Collapsed;
            // SelectedMonitor is read straight from the hardware service, so raising it lets the
            // view pick up a monitor chosen elsewhere.
            RaisePropertyChanged(nameof(SelectedMonitor));
            RaisePropertyChanged(nameof(HasProject));
            events.GetEvent<IsPublishingChangedEvent>().Subscribe((arg) =>
            {
                IsPublishing = arg;
            });
            events.GetEvent<SessionSelectionChangedEvent>().Subscribe((guid) => SessionSelectionChanged(guid));

            // Mode flags come from the use case key; Playback leaves both false.
            IsRedactMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.Redact;
            IsHighlightMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.AddHighlights;
            // Session is looked up in ProjectSessions, so it is null when the id is empty or
            // belongs to another project; RefreshPlayer then returns early on an empty id.
            SelectedSessionId = sync.GetSelectedSessionId();
            Session = ProjectSessions.FirstOrDefault(s => s.Session.SessionId == sync.GetSelectedSessionId());
            RefreshPlayer();
        }

        public string Title
        {
            // Falls back to an empty string so bindings show a blank title rather than null.
            get => project?.Title ?? "";
            set
            {
                // Blank or whitespace names, and any rename in tutorial mode, are ignored and the
                // old title stays.
                if (!string.IsNullOrWhiteSpace(value) && !IsTutorialMode)
                {
                    project.Title = value;
                    content.Save(project.Project);
                    // Old and new values are the same project object; because the sender is this
                    // view model, OnProjectUpdated skips the event here while other listeners
                    // refresh.
                    events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Changed, project.Project, project.Project));
                    RaisePropertyChanged(nameof(IsNewSessionTooltipShowing));
                }
            }
        }
        /// <summary>
        /// Queries the content service on every read; the hint shows only for a loaded project that
        /// has no sessions yet.
        /// </summary>
        public Visibility IsNewSessionTooltipShowing
        {
            get
            {
                if (project == null)
                {
                    return Visibility.Collapsed;
                }
                else if (content.GetSessions(project.Project.ProjectId).Any())
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public MonitorInfo SelectedMonitor
        {
            get
            {
                return hardware.SelectedMonitor;
            }
            set
            {
                hardware.SelectedMonitor = value;
            }
        }

        public Visibility PlayerVisibility
        {
            get
            {
                // Hidden rather than Collapsed keeps the player's layout space reserved while
                // there is no video.
                if (VideoPlaybackSource?.Any() == true || IsTutorialMode)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }

        public Visibility IsRenameTooltipShowing
        {
            get
            {
                // Shown only when there is no video and the title equals this exact string.
                if ((VideoPlaybackSource == null || !VideoPlaybackSource.Any()) && this?.project?.Title == "Test Video Bibliography")
                    {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility IsHighlightListVisible
        {
            get
            {
                if (VideoPlaybackSource?.Any() == true)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        private bool isPublishing;
        public bool IsPublishing
        {
            get
            {
                return isPublishing;
            }
            set
            {
                // PublishedVisibility reads only the project's IsPublished flag, so it is raised
                // here to let the view recheck it whenever publishing starts or stops.
                isPublishing = value;
                RaisePropertyChanged(nameof(IsPublishing));
                RaisePropertyChanged(nameof(PublishedVisibility));
            }
        }

        private bool isRedactMode;
        public bool IsRedactMode
        {
            get
            {
                return isRedactMode;
            }
            set
            {
                isRedactMode = value;
            }
        }
        private bool isHighlightMode;
        public bool IsHighlightMode
        {
            get
            {
                return isHighlightMode;
            }
            set
            {
                isHighlightMode = value;
            }
        }

        public void RefreshPlayer()
        {
            // An empty id leaves the previous VideoPlaybackSource untouched.
            if (SelectedSessionId == Guid.Empty)
            {
                return;
            }
            // Example: chunks at (segment 1, chunk 0), (0, 2) and (0, 1) play in the order (0, 1),
            // (0, 2), (1, 0).
            VideoPlaybackSource = content.GetChunks(SelectedSessionId).OrderBy(c => c.Chunk.SegmentIndex).ThenBy(c => c.Chunk.ChunkIndex).ToArray();
            RaisePropertyChanged(nameof(VideoPlaybackSource));
            RaisePropertyChanged(nameof(PlayerVisibility));
        }

        private void SessionSelectionChanged(Guid arg)
        {
            // A repeated notification for the current id is ignored, avoiding a needless chunk
            // reload.
            if (SelectedSessionId == arg)
            {
                return;
            }
            SelectedSessionId = arg;
            Session = ProjectSessions.FirstOrDefault(s => s.Session.SessionId == arg);
            RaisePropertyChanged(nameof(Session));
            // Loading and the player notifications go through the dispatcher, whatever thread
            // published the event.
            dispatcher.Invoke(() =>
            {
                RefreshPlayer();
            });
        }

        private void OnLogOut()
        {
            Manager.GetUseCase(UseCaseKeys.LogOut).ActivatePath();
        }

        private void NewProjectClicked()
        {
            // The new project becomes the use case parameter, which OnActivate adopts when it is a
            // ProjectUIWrapper.
            Manager.GetUseCase(UseCaseKeys.Playback).ActivatePath(content.NewProject());
        }

        private void OnProjectUpdated(ProjectUpdatedEventArgs args)
        {
            // Events from any ProjectViewModel, not only this one, are skipped, since those
            // changes were made through this class.
            if (args.Sender is ProjectViewModel)
            {
                return;
            }

            // Matched by id, as updates carry fresh copies of the project.
            if (args.OldValue != null && args.OldValue.ProjectId == project?.Project?.ProjectId)
            {
                logger.Debug("Active project updated externally, refreshing");
                // A null new value means the project went away, so the view switches to its
                // no-projects state.
                if (args.NewValue != null)
                {
                    // The wrapper is fetched again by id and the session list rebuilt from it.
                    project = content.GetProjectUIWrapper(args.NewValue.ProjectId, Priority.Normal);
                    InitSessions();
                    NoProjectsVisibility = Visibility.Collapsed;
                }
                else
                {
                    project = null;
                    NoProjectsVisibility = Visibility.Visible;
                }
                // Publishing ends once the refreshed project reports itself as published.
                if (IsPublishing && project?.Project?.IsPublished == true)
                {
                    IsPublishing = false;
                    RaisePropertyChanged(nameof(IsPublishing));
                }
                RaisePropertyChanged(nameof(PublishedVisibility));
                RaisePropertyChanged(nameof(IsRenameTooltipShowing));
                RaisePropertyChanged(nameof(IsHighlightListVisible));
                RaisePropertyChanged(nameof(HasProject));
            }
        }

        /// <summary>
        /// The command passes its argument as object; anything that is not a session wrapper is
        /// ignored.
        /// </summary>
        private void DeleteSessionClicked(object session)
        {
            if (session is SessionUIWrapper s)
            {
                content.DeleteSession(s.Session.SessionId);
                // Other views refresh on ContentDeleted; this instance skips its own event, so its
                // ProjectSessions is not rebuilt by it.
                events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.ContentDeleted, project.Project, project.Project));
            }
        }

        /// <summary>
        /// Rebuilds ProjectSessions as wrappers from the content service, ordered by Session.Index;
        /// with no project the old list stays.
        /// </summary>
        private void InitSessions()
        {
            if (project == null)
            {
                return;
            }
            var sessions = content.GetSessions(project.Project.ProjectId);
            var tuples = sessions.Select(s => new Tuple<Session, int>(s, GetSessionResearchDuration(s)));
            ProjectSessions = tuples.Select(d => content.GetLocalSessionUIWrapper(d.Item1.SessionId, Priority.Normal)).OrderBy(s => s.Session.Index).ToList();
        }

        /// <summary>
        /// Sums ResearchDuration over the session's chunks; a session with no chunks gives 0.
        /// </summary>
        private int GetSessionResearchDuration(Session s)
        {
            return content.GetChunks(s.SessionId).Sum(c => c.ResearchDuration);
        }
        /// <summary>
        /// Only string arguments are published as tooltips; others are dropped.
        /// </summary>
        private void ShowTooltip(object text)
        {
            if (text is string s)
            {
                events.GetEvent<TooltipEvent>().Publish(s);
            }
        }

        /// <summary>
        /// The current project wrapper is handed to the rename prompt as its parameter.
        /// </summary>
        private void EditProject()
        {
            Manager.GetUseCase(UseCaseKeys.ProjectRenamePrompt).ActivatePath(project);
        }

    }
}
