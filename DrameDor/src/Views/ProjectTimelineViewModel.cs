/*
 * Backs the timeline panel for the selected project during playback. It lists the project's
 * sessions ordered by index, tracks the selected one, and offers commands to jump to, add or
 * delete sessions, delete the project, add external media and show tooltips. Activation takes a
 * project wrapper from the use case parameter, loads its sessions, raises its buffer priority to
 * High and subscribes to ProjectUpdatedEvent; deactivation returns the priority to Normal and
 * disposes the subscription. The selected session is mirrored into the synchronisation service,
 * whose selected ids also restore the selection after a reload and pick the project to delete.
 * Deleting a session publishes a ContentDeleted update that this same view model receives, which
 * triggers the reload.
 */
using MainDBEntities.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Serilog;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using Glossary = SharedFunctions.Glossary;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.Playback, RegionKeys.ProjectTimelineRegion, typeof(ProjectTimelineView))]
    public class ProjectTimelineViewModel : ViewModelBase
    {
        #region Fields  
        private SessionUIWrapper session;
        private ProjectUIWrapper project;
        private readonly IContentService content;
        private readonly ISynchronisationService sync;
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;
        private readonly ILogger logger;
        /// <summary>
        /// Created in OnActivate and emptied and nulled in OnDeactivate, so deactivation assumes an
        /// activation came first.
        /// </summary>
        private List<SubscriptionToken> subscriptions;
        #endregion

        #region Properties
        public bool HasSessions => this.ProjectSessions?.Any() == true;

        public bool IsProjectSelected => this.project != null;

        public List<SessionUIWrapper> ProjectSessions { get; private set; }

        public ICommand SkipToSessionCommand { get; set; }
        public ICommand DeleteProjectCommand { get; set; }
        public ICommand DeleteSessionCommand { get; set; }
        public ICommand ShowTooltipCommand { get; set; }
        public ICommand AddSessionCommand { get; set; }
        public ICommand AddExternalCommand { get; set; }
        #endregion

        #region  Constructors   
        public ProjectTimelineViewModel(
            IContentService contentService,
            ISynchronisationService synchronisationService,
            IEventAggregator eventAggregator,
            IDispatcherWrapper dispatcher,
            ILogger logger)
        {
            this.content = contentService;
            this.sync = synchronisationService;
            this.events = eventAggregator;
            this.dispatcher = dispatcher;
            this.logger = logger;
            this.SkipToSessionCommand = new SimpleCommand(this.SkipToSessionClicked);
            // Both delete commands are enabled only while the synchronisation service reports a
            // selected project id other than Guid.Empty.
            this.DeleteProjectCommand = new SimpleCommand(this.DeleteProjectClicked,
                () => this.sync.GetSelectedProjectId() != Guid.Empty);
            this.DeleteSessionCommand = new SimpleCommand(s => this.DeleteSessionClicked(s),
                () => this.sync.GetSelectedProjectId() != Guid.Empty);
            this.ShowTooltipCommand = new SimpleCommand(this.ShowTooltip);
            this.AddSessionCommand = new SimpleCommand(this.StartSession);
            this.AddExternalCommand = new SimpleCommand(this.AddExternal);
        }
        #endregion

        #region  UseCase   
        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            // Subscribe to changes
            this.subscriptions = new List<SubscriptionToken>
            {
                this.events.GetEvent<ProjectUpdatedEvent>()
                    .Subscribe(this.ProjectUpdated),
            };

            // With any other parameter nothing is loaded, and the session list and selection stay
            // as they were.
            if (part.UseCase.Parameter is ProjectUIWrapper proj)
            {
                this.project = proj;

                if (this.project != null)
                {
                    this.InitSessions();
                    // Priority is High while the timeline is shown and is returned to Normal in
                    // OnDeactivate.
                    this.project?.ResetPriority(this.content, NetworkBufferService.Priority.High);
                }

                this.UpdateSelectedSession();
            }
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);

            this.project?.ResetPriority(this.content, NetworkBufferService.Priority.Normal);

            // unsubscribe from changes to the project
            this.subscriptions.ForEach(s => s.Dispose());
            this.subscriptions.Clear();
            this.subscriptions = null;
        }
        #endregion

        #region Methods
        public string SessionTitle
        {
            get => this.Session?.Session?.Title ?? "";
            set
            {
                // Blank or whitespace titles, and edits made with no session selected, are
                // ignored; any other title is saved to storage at once.
                if (!string.IsNullOrWhiteSpace(value) && this.Session != null)
                {
                    this.Session.Session.Title = value;
                    this.content.Save(this.Session.Session);
                }
            }

        }

        public SessionUIWrapper Session
        {
            get => this.session;
            set
            {
                this.session = value;
                // Clearing the selection stores Guid.Empty in the synchronisation service, which
                // UpdateSelectedSession reads as no selection.
                this.sync.SetSelectedSessionId(value?.Session?.SessionId ?? Guid.Empty);
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(this.SessionTitle));
            }
        }

        private void UpdateSelectedSession()
        {
            // The selection change, its property notifications and the event below are all run
            // through the dispatcher.
            this.dispatcher.Invoke(() =>
            {
                // Keeps the session the synchronisation service already has selected while it is
                // still in the list, otherwise falls back to the first session, and to null for an
                // empty list. For example, after the selected session is deleted its id matches
                // nothing, so the first remaining session becomes selected.
                if (this.sync.GetSelectedSessionId() != Guid.Empty
                    && this.ProjectSessions.Any(s => s.Session.SessionId == this.sync.GetSelectedSessionId()))
                {
                    // Single expects exactly one session with that id; two sessions sharing it
                    // would throw.
                    this.Session = this.ProjectSessions.Single(s => s.Session.SessionId == this.sync.GetSelectedSessionId());
                }
                else if (this.ProjectSessions.Any())
                {
                    this.Session = this.ProjectSessions.FirstOrDefault();
                }
                else
                {
                    this.Session = null;
                }

                // Published on every call, with Guid.Empty when nothing is selected.
                this.events.GetEvent<SessionSelectionChangedEvent>().Publish(this.Session?.Session?.SessionId ?? Guid.Empty);
            });
        }

        private void InitSessions()
        {
            var sessions = this.content.GetSessions(this.project.Project.ProjectId);
            var sessionDurations = sessions.Select(s => new Tuple<Session, int>(s, this.content.GetChunks(s.SessionId).Sum(c => c.ResearchDuration)));
            // Each session is wrapped at Normal priority and sorted by Index ascending.
            this.ProjectSessions = sessionDurations.Select(s => this.content.GetLocalSessionUIWrapper(s.Item1.SessionId, NetworkBufferService.Priority.Normal)).OrderBy(s => s.Session.Index).ToList();

            this.RaisePropertyChanged(nameof(this.HasSessions));
        }

        private void SkipToSessionClicked(object session)
        {
            if (session is SessionUIWrapper s)
            {
                this.Session = s;
                this.events.GetEvent<SessionSelectionChangedEvent>().Publish(s.Session.SessionId);
            }
        }

        private async Task DeleteProjectClicked()
        {
            var result = DialogService.OpenDialog("DrameDor", Glossary.DeleteProjectWarning,
                DialogResult.Yes, DialogResult.No);
            if (result.Equals(DialogResult.No))
            {
                return;
            }

            // The project is read before it is deleted so the Deleted update can carry it as the
            // old value, with null as the new one.
            var deleted = this.content.GetProject(sync.GetSelectedProjectId());
            await this.content.DeleteProject(this.sync.GetSelectedProjectId());
            this.events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Deleted, null, deleted));
        }

        private void ProjectUpdated(ProjectUpdatedEventArgs eventArgs)
        {
            // Reacts only when content of the selected session's project was deleted and the
            // selected session itself no longer exists, so deleting another session of the same
            // project does not reload the list.
            if (eventArgs.UpdateType == UpdateType.ContentDeleted
                && eventArgs.NewValue.ProjectId == this.Session?.Session?.ProjectId
                && this.content.GetSession(this.Session.Session.SessionId) is null)
            {
                this.InitSessions();
                this.UpdateSelectedSession();
            }
        }

        private void ShowTooltip(object text)
        {
            if (text is string tooltip)
            {
                this.events.GetEvent<TooltipEvent>().Publish(tooltip);
            }
        }

        private async Task StartSession()
        {
            this.logger.Information("Start session button clicked");
            // Pending changes are saved before any new project or session is created.
            this.content.SaveChanges();
            // With no project, or one whose id is Guid.Empty, a new project is created and wrapped
            // first so the session has an owner.
            if (this.project is null || this.project.Project.ProjectId == Guid.Empty)
            {
                var newProject = this.content.NewProject();
                this.project = this.content.GetProjectUIWrapper(newProject.ProjectId, NetworkBufferService.Priority.Normal);
            }

            var newSession = await this.content.NewSession(this.project.Project.ProjectId);
            // The synchronisation service is told that recording started for the new session
            // before the Session use case path is activated.
            this.sync.RecordingSessionStart(newSession.SessionId, this.project.Project.ProjectId);

            this.Manager.GetUseCase(UseCaseKeys.Session).ActivatePath();
        }

        private void AddExternal()
        {
            Manager.GetUseCase(UseCaseKeys.AddExternalMedia).Activate();
        }

        private void DeleteSessionClicked(object session)
        {
            if (session is SessionUIWrapper s)
            {
                var result = DialogService.OpenDialog("DrameDor",
                    Glossary.DeleteSessionWarning, DialogResult.Yes, DialogResult.No);
                if (result.Equals(DialogResult.No))
                {
                    return;
                }

                this.logger.Information("Delete button clicked");
                this.content.DeleteSession(s.Session.SessionId);
                // The project is passed as both old and new value; ProjectUpdated in this class
                // uses it to reload the sessions and move the selection.
                this.events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.ContentDeleted, this.project.Project, this.project.Project));
            }
        }
        #endregion
    }
}
