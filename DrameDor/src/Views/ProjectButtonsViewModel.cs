/*
 * Drives the project toolbar by exposing commands to create, delete, share and publish the
 * selected project, along with a publish status the view binds to. The selected project is looked
 * up by id through the synchronisation service. The content service supplies the project's data
 * and status. While active, the view model listens to aggregator events and re-reads the status
 * when the project, the selection, the edit state or publishing changes. Deactivation disposes
 * those subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using SharedFunctions;
using DrameDor.Services;
using DrameDor.Controls.Dialogs.DialogService;
using This.ViewModels;
using This.Events;
using DrameDor.Events;
using This.Modularity;
using static DrameDor.Services.NetworkBufferService;
using System.Linq.Expressions;
using Serilog;
using DrameDor.Services.DispatcherInterface;
using MainDBEntities.Models;
using DrameDor.Models;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for ProjectButtonsView.xaml
    /// </summary>
    public partial class ProjectButtonsView
    {

    }

    /// <summary>
    /// Associated with the <see cref="ProjectButtonsView"/>
    /// </summary>
    [UseCasePart(UseCaseKeys.Edit, RegionKeys.ProjectToolBarRegion, typeof(ProjectButtonsView))]
    public class ProjectButtonsViewModel : ViewModelBase
    {
        private readonly IEventAggregator events;
        private readonly IContentService content;
        private readonly ISynchronisationService sync;
        private readonly IDispatcherWrapper dispatcher;
        private readonly ILogger logger;

        private string globalTooltip;
        /// <summary>
        /// Tokens for the aggregator subscriptions made in OnActivate, kept so OnDeactivate can
        /// dispose each one and stop callbacks while the part is inactive.
        /// </summary>
        private List<SubscriptionToken> subTokens;
        private bool isBlurred;

        // Binding to commands.
        public ICommand NewProjectCommand { get; set; }
        public ICommand DeleteProjectCommand { get; set; }
        public ICommand ShareMenuOverlayCommand { get; set; }
        public ICommand ShowTooltipCommand { get; set; }
        public ICommand Publish { get; set; }

        /// <summary>
        /// Plain auto-property that raises no notification itself, so UpdatePublishStatus raises
        /// ProjectStatus and ProjectStatusDescription by name after setting it.
        /// </summary>
        public PublishStatusEnum ProjectStatus { get; set; }
        public string ProjectStatusDescription => PublishStatus.Description(ProjectStatus);
        public string PublishButtonText { get; set; }
        public bool PublishedSuccessMessageShow { get; set; }
        public bool IsApplicationPage { get; private set; }

        // Used to disable project actions when no project is selected.
        public bool IsProjectSelected => sync.GetSelectedProjectId() != Guid.Empty;
        /// <summary>
        /// Like IsProjectSelected, this is computed from the synchronisation service on every read.
        /// The view only sees a change when the name is raised explicitly, as happens after
        /// activation, deletion and each status update.
        /// </summary>
        public bool IsSessionSelected => sync.GetSelectedSessionId() != Guid.Empty;

        public ProjectButtonsViewModel(IEventAggregator eventAggregator, IContentService contentService, ISynchronisationService synchronisationService, IDispatcherWrapper dispatcher, ILogger logger)
        {
            events = eventAggregator;
            content = contentService;
            sync = synchronisationService;
            this.dispatcher = dispatcher;
            this.logger = logger;

            NewProjectCommand = new SimpleCommand(NewProjectClicked);
            // Enabled only while a non-empty project id is selected.
            DeleteProjectCommand = new SimpleCommand(async () => await DeleteProjectClicked(), () => sync.GetSelectedProjectId() != Guid.Empty);
            // Sharing is offered only for published projects, whether or not they have changed
            // since publishing. Any other status disables it.
            ShareMenuOverlayCommand = new SimpleCommand(OpenShareMenu, () => ProjectStatus switch
            {
                PublishStatusEnum.PublishedUnchanged => true,
                PublishStatusEnum.PublishedChanged => true,
                _ => false
            });
            ShowTooltipCommand = new SimpleCommand((text) => ShowTooltip(text));
            // Delegates the decision to PublishStatus.CanPublish, so it follows whatever
            // ProjectStatus value UpdatePublishStatus last stored.
            Publish = new SimpleCommand(PublishClicked, () => PublishStatus.CanPublish(ProjectStatus));
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);
            // Subscriptions exist only between activation and deactivation. Four of the seven
            // events just trigger a fresh status read. The tooltip, modal-prompt and
            // application-page events set bound properties directly.
            subTokens = new List<SubscriptionToken>()
            {
                events.GetEvent<TooltipEvent>().Subscribe(s => GlobalTooltip = s),
                events.GetEvent<IsPublishingChangedEvent>().Subscribe(b => UpdatePublishStatus()),
                events.GetEvent<ProjectUpdatedEvent>().Subscribe(p => UpdatePublishStatus()),
                events.GetEvent<ProjectSelectedEvent>().Subscribe(p => UpdatePublishStatus()),
                events.GetEvent<ModalPromptToggledEvent>().Subscribe( open => IsBlurred = open),
                events.GetEvent<ChangeEditStateEvent>().Subscribe(s => UpdatePublishStatus()),
                events.GetEvent<ApplicationPageEvent>().Subscribe(ApplicationPageActive)
            };

            // The selection may have changed while the part was inactive, so the computed
            // selection flags are re-announced to the bindings.
            RaisePropertyChanged("IsProjectSelected");
            RaisePropertyChanged("IsSessionSelected");
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);
            foreach (var t in subTokens) { t.Dispose(); }
        }

        private void ShowTooltip(object text)
        {
            // Non-string parameters are ignored. The text goes out through the aggregator, and
            // while active this view model receives it back through its own TooltipEvent
            // subscription, which sets GlobalTooltip.
            if (text is string s)
                events.GetEvent<TooltipEvent>().Publish(s);
        }

        public string GlobalTooltip
		{
			get => globalTooltip;
			set { globalTooltip = value; RaisePropertyChanged("GlobalTooltip"); }
		}

		public bool IsBlurred
		{
			get => isBlurred;
			set { isBlurred = value; RaisePropertyChanged("IsBlurred"); }
		}

        private void ApplicationPageActive(bool active)
        {
            IsApplicationPage = active;
            RaisePropertyChanged(() => IsApplicationPage);
        }

        private void NewProjectClicked()
        {
            var useCase = Manager.GetUseCase(UseCaseKeys.ProjectNamePrompt);
            useCase.Activate();
        }

        private async Task DeleteProjectClicked()
        {
            // Any result other than an explicit No continues with the deletion.
            var result = DialogService.OpenDialog("DrameDor", Glossary.DeleteProjectWarning, DialogResult.Yes, DialogResult.No);

            if (result.Equals(DialogResult.No))
                return;

            // The project is read before it is deleted, so the Deleted event can still hand it to
            // listeners afterwards.
            Project deleted = content.GetProject(sync.GetSelectedProjectId());
            await content.DeleteProject(sync.GetSelectedProjectId());

            events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Deleted, null, deleted));
            RaisePropertyChanged("IsProjectSelected");
            RaisePropertyChanged("IsSessionSelected");
        }

        private void OpenShareMenu()
        {
            var useCase = Manager.GetUseCase(UseCaseKeys.ShareMenuPopup);
            useCase.Activate(content.GetProjectUIWrapper(sync.GetSelectedProjectId(), Priority.High));
        }

        private void UpdatePublishStatus(EditState state)
        {
            if (state == EditState.Playback)
                UpdatePublishStatus();
        }

        private void UpdatePublishStatus()
        {
            ProjectStatus = content.GetProjectStatus(content.GetProject(sync.GetSelectedProjectId()));
            RaisePropertyChanged("ProjectStatus");
            RaisePropertyChanged("ProjectStatusDescription");
            RaisePropertyChanged("IsProjectSelected");
            RaisePropertyChanged("IsSessionSelected");

            // A published, unchanged project shows the success message, then clears it after a
            // 5000 ms delay scheduled through the dispatcher.
            if (ProjectStatus == PublishStatusEnum.PublishedUnchanged)
            {
                PublishedSuccessMessageShow = true;
                RaisePropertyChanged(() => PublishedSuccessMessageShow);
                dispatcher.Invoke(async () =>
                {
                    await Task.Delay(5000);
                    PublishedSuccessMessageShow = false;
                    RaisePropertyChanged(() => PublishedSuccessMessageShow);
                });
            }
        }

        private void PublishClicked()
        {
            logger.Information("Publish button clicked");

            // The publish task is not awaited. The continuation runs only if the task faults, and
            // it logs the exception. The notifications below fire immediately, before publishing
            // finishes, and UpdatePublishStatus is not called here.
            content.Publish(content.GetProject(sync.GetSelectedProjectId()))
                .ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);

            RaisePropertyChanged("ProjectStatusDescription");
            RaisePropertyChanged("ProjectStatus");
        }
    }
}
