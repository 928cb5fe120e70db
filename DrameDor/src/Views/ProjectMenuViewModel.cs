/*
 * Drives the project menu: it keeps a sorted project list and a recent list of up to five, tracks
 * which project is selected and stores that choice in the synchronisation service, and exposes
 * commands whose availability follows the publish status and a disable flag. While the use case is
 * active it subscribes to content, selection, authentication, edit-state and page events, and it
 * disposes those subscriptions on deactivation. Setting SelectedProject runs
 * UpdateSelectedProject, which switches between the playback and welcome use cases. It then
 * publishes ProjectSelectedEvent, which comes back to OnProjectSelected to refresh the publish
 * status and the help flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using This;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Configuration;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;
using MainDBEntities.Models;
using Serilog;

namespace DrameDor.Views
{
	[UseCasePart(UseCaseKeys.Edit, RegionKeys.ProjectsRegion, typeof(ProjectMenuView))]
	public class ProjectMenuViewModel : ViewModelBase
	{
		private readonly IContentService content;
		private readonly IEventAggregator events;
		private readonly ISynchronisationService sync;
		private readonly INotificationService notifications;
		private readonly IConfigService config;
		private readonly IDispatcherWrapper dispatcher;
		private readonly ILogger logger;
		/// <summary>
		/// Filled on each activation and disposed in OnDeactivate, so the handlers only run while
		/// the use case is active.
		/// </summary>
		private List<SubscriptionToken> subTokens;
		private ProjectUIWrapper selectedProject;
		private bool hasShared;
		/// <summary>
		/// When true, NewProjectCommand and OpenSettingsCommand cannot execute; it is set through
		/// DisableMainButtonsEvent.
		/// </summary>
		private bool areButtonsDisabled;
		/// <summary>
		/// "Date" sorts newest first; any other value sorts by title ascending, both in
		/// UpdateProjectList and in SortProjects.
		/// </summary>
		private string listSortOrder;
		/// <summary>
		/// Every request that gets a 401 publishes AuthenticationFailedEvent, so the prompt is shown
		/// once per expiry; cleared when the use case is activated again after the login.
		/// </summary>
		private bool isReauthenticating;

		public ProjectMenuViewModel(IContentService contentService, IEventAggregator eventAggregator,
			ISynchronisationService synchronisationService, INotificationService notificationService,
			IConfigService configService, IDispatcherWrapper dispatcher, ILogger logger)
		{
			this.content = contentService;
			this.events = eventAggregator;
			this.sync = synchronisationService;
			this.notifications = notificationService;
			this.config = configService;
			this.dispatcher = dispatcher;
			this.logger = logger;

			Projects = new ObservableCollection<ProjectUIWrapper>();
			RecentProjects = new ObservableCollection<ProjectUIWrapper>();
			this.RaisePropertyChanged(nameof(Projects));
			this.RaisePropertyChanged(nameof(RecentProjects));

			// Each predicate is the command's CanExecute. The share overlay needs a published
			// project, changed or unchanged. Publishing defers to PublishStatus.CanPublish, and
			// deletion needs a selection. New project and settings are blocked while
			// AreButtonsDisabled is true.
			NewProjectCommand = new SimpleCommand(NewProjectClicked, () => !AreButtonsDisabled);
			ShareMenuOverlayCommand = new SimpleCommand(OpenShareMenu, () => ProjectStatus is PublishStatusEnum.PublishedUnchanged or PublishStatusEnum.PublishedChanged);
			Publish = new SimpleCommand(PublishClicked, () => PublishStatus.CanPublish(ProjectStatus));
			DeleteProjectCommand = new SimpleCommand(DeleteProjectClick, () => SelectedProject != null);
			OpenFullProjectMenuCommand = new SimpleCommand(OpenFullProjectMenu);
			ShowTooltipCommand = new SimpleCommand(ShowTooltip);
			OpenProjectCommand = new SimpleCommand(OpenProjectClicked);
			OpenSettingsCommand = new SimpleCommand(OpenSettingsClicked, () => !AreButtonsDisabled);
			LogOutCommand = new SimpleCommand(LogOutClicked);
			ExitCommand = new SimpleCommand(ExitClicked);
			OpenFeedbackCommand = new SimpleCommand(() => OpenFeedBackClicked());
			UnpublishCommand = new SimpleCommand(Unpublish);

			this.listSortOrder = "Date";
		}

		protected override void OnActivate(UseCasePart part)
		{
			// if a project is provided to this usecase it will be first selected and others
			// can be explored from the menu
			this.isReauthenticating = false;
			// The tokens are kept so OnDeactivate can dispose every subscription; a fresh list
			// replaces the previous one on each activation.
			this.subTokens = new List<SubscriptionToken>()
			{
				events.GetEvent<ContentLoadedEvent>().Subscribe(this.OnNewContentLoaded),
				events.GetEvent<ProjectUpdatedEvent>().Subscribe(this.OnContentUpdated),
				events.GetEvent<ProjectSelectedEvent>().Subscribe(this.OnProjectSelected),
				events.GetEvent<AuthenticationFailedEvent>().Subscribe(this.Reauthorise),
				events.GetEvent<ChangeEditStateEvent>().Subscribe(this.RefreshState),
				events.GetEvent<IsPublishingChangedEvent>().Subscribe(UpdatePublishStatus),
				events.GetEvent<ApplicationPageEvent>().Subscribe(ApplicationPageActive),
				events.GetEvent<DisableMainButtonsEvent>().Subscribe(DisableAllButtons)
			};
			
			
			base.OnActivate(part);

			// A null merchandise video sends the user to the Settings use case. The continuation
			// does not run on the UI thread, so the activation goes through the dispatcher.
			this.content.GetMerchandiseVideo(preferSaved: false).ContinueWith(t =>
			{
				if (t.Result == null)
				{
					dispatcher.Invoke(() =>
					{
						Manager.GetUseCase(UseCaseKeys.Settings).ActivatePath(true);
					});
				}
			});
			
			dispatcher.Invoke(() =>
			{
				// Selection order: a Project passed as the use case parameter wins and is stored
				// in the sync service. Otherwise a previously stored id is reloaded. Otherwise, if
				// projects exist, the one with the latest LastModified is chosen and stored.
				var project = part.UseCase.Parameter as Project;

				if (project != null)
				{
					// the UI needs to be notified that the use case path 
					// is changing a different project
					this.sync.SetSelectedProjectId(project.ProjectId);
				}
				
				// if no project provided and project id is saved in memory
				if (project == null && this.sync.GetSelectedProjectId() != Guid.Empty)
				{
					project = this.content.GetProject(this.sync.GetSelectedProjectId());
				}
				// if no matching id and projects exist select most recent one
				else if (this.sync.GetSelectedProjectId() == Guid.Empty && this.content.GetProjects().Any())
				{
					var id = this.content.GetProjects().OrderByDescending(p => p.LastModified).FirstOrDefault().ProjectId;
					this.sync.SetSelectedProjectId(id);
					project = this.content.GetProject(this.sync.GetSelectedProjectId());
				}

				if (project != null)
				{
					// The selected project's wrapper is requested at High priority, while list
					// entries use Normal.
					this.SelectedProject = this.content.GetProjectUIWrapper(project.ProjectId, NetworkBufferService.Priority.High);
				}
			}, System.Windows.Threading.DispatcherPriority.Normal);
			

			// If a selection was made above, UpdateProjectList tries to keep that project selected
			// after rebuilding the list; otherwise it picks the first entry.
			this.UpdateProjectList();
			UpdatePublishStatus();

			// Read once per activation; ShowShareHelp uses it, and its setter writes the value
			// back to config.
			this.hasShared = this.config.Get<bool>(ConfigKeys.HasShared, false);
			this.RaisePropertyChanged(nameof(Notifications));
			this.RaisePropertyChanged(nameof(RecentProjects));
			this.RaisePropertyChanged(nameof(IsProjectSelected));
			this.RaisePropertyChanged(nameof(IsSessionSelected));
			this.RaisePropertyChanged(nameof(ShowShareHelp));
			this.RaisePropertyChanged(nameof(ShowPublishHelp));
		}

		private void DisableAllButtons(bool disable)
		{
			this.AreButtonsDisabled = disable;
			// Asks WPF to re-query CanExecute, so the two commands gated by AreButtonsDisabled
			// update their enabled state at once.
			CommandManager.InvalidateRequerySuggested();
		}
		
		private void ApplicationPageActive(bool active)
		{
			// Both help hints are hidden while the application page is shown, so they are
			// re-evaluated along with this flag.
			this.IsApplicationPage = active;
			
			base.RaisePropertyChanged(() => IsApplicationPage);
			base.RaisePropertyChanged(() => ShowPublishHelp);
			base.RaisePropertyChanged(() => ShowShareHelp);
		}
		
		protected override void OnDeactivate(UseCasePart part)
		{
			base.OnDeactivate(part);

			// Unsubscribes every handler taken in OnActivate until the use case is activated
			// again.
			foreach (var token in subTokens)
			{
				token.Dispose();
			}
		}

		#region Properties

		public ProjectUIWrapper SelectedProject
		{
			get => this.selectedProject;
			set
			{
				// Order matters: UpdateSelectedProject stores the id and switches the use case
				// before ProjectSelectedEvent goes out. When that event comes back to
				// OnProjectSelected, the field already equals the payload, so
				// UpdateSelectedProject does not run a second time.
				this.selectedProject = value;
				this.UpdateSelectedProject();
				this.events.GetEvent<ProjectSelectedEvent>().Publish(this.selectedProject);
				this.RaisePropertyChanged(nameof(IsProjectSelected));
				this.RaisePropertyChanged(nameof(IsSessionSelected));
			}
		}

		public string ListSortOrder
		{
			get => listSortOrder;
			set
			{
				if (value != this.listSortOrder)
				{
					// ComboBox selections arrive as the ComboBoxItem's ToString text, e.g.
					// "System.Windows.Controls.ComboBoxItem: Date". Stripping the prefix leaves
					// "Date", which is what the sort checks compare against. The list is rebuilt
					// after each change.
					this.listSortOrder = value.Replace("System.Windows.Controls.ComboBoxItem: ", "");
					this.UpdateProjectList();
				}
			}
		}

		public bool ShowShareHelp
		{
			get
			{
				// Shown only until the user has shared once, only for a published selection, and
				// never on the application page; a null selection or project yields false.
				if (!this.hasShared && SelectedProject?.Project?.IsPublished == true)
				{
					return !IsApplicationPage;
				}
				return false;
			}
			set
			{
				// Setting true, as OpenShareMenu does, hides the hint and persists the value, so
				// the hint stays hidden on later activations.
				this.hasShared = value;
				base.RaisePropertyChanged(() => ShowShareHelp);
				this.config.Set(ConfigKeys.HasShared, value);
			}
		}

		public bool AreButtonsDisabled
		{
			get => this.areButtonsDisabled;
			set
			{
				this.areButtonsDisabled = value;
				base.RaisePropertyChanged(() => AreButtonsDisabled);
			}
		}
		#endregion
		#region Commands

		private void OpenSettingsClicked()
		{
			this.Manager.GetUseCase(UseCaseKeys.Settings).ActivatePath();
		}
		
		public ObservableCollection<ProjectUIWrapper> Projects { get; private set; }
		/// <summary>
		/// Guards the Clear/AddRange and InsertSort changes to Projects.
		/// </summary>
		private readonly object projectsLock = new object();
		public ObservableCollection<ProjectUIWrapper> RecentProjects { get; set; }
		public ICommand NewProjectCommand { get; set; }
		public ICommand DeleteProjectCommand { get; set; }
		public ICommand OpenFullProjectMenuCommand { get; set; }
		public ICommand ShowTooltipCommand { get; set; }
		public ICommand OpenProjectCommand { get; set; }
		public ICommand OpenSettingsCommand { get; set; }
		public ICommand LogOutCommand { get; set; }
		public ICommand ExitCommand { get; set; }
		public ICommand StartRedactCommand { get; set; }
		public ICommand StartHighlightCommand { get; set; }
		public ICommand OpenFeedbackCommand { get; set; }
		public ICommand UnpublishCommand { get; set; }
		public ICommand ShareMenuOverlayCommand { get; set; }
		public ICommand Publish { get; set; }
		public PublishStatusEnum ProjectStatus { get; set; }
		public string ProjectStatusDescription => PublishStatus.Description(this.ProjectStatus);
		public string PublishButtonText { get; set; }
		public EditState CurrentEditState { get; set; }
		public bool IsRedactActive => CurrentEditState == EditState.Redact;
		public bool IsHighlightActive => CurrentEditState == EditState.Highlight;
		public bool IsPlaybackMode => CurrentEditState == EditState.Playback;
		public bool IsProjectSelected => this.selectedProject != null;
		public bool IsSessionSelected => this.sync.GetSelectedSessionId() != Guid.Empty;
		/// <summary>
		/// True only off the application page, while no project is published yet, and when a
		/// selection exists that is not empty. With no selection, "null is false" fails, so the
		/// hint stays hidden.
		/// </summary>
		public bool ShowPublishHelp => this.IsApplicationPage is false 
		                               && this.content.GetProjects().Any(p => p.IsPublished) is false
		                               && this.SelectedProject?.IsEmpty is false;
		public bool IsApplicationPage { get; set; }
		private void NewProjectClicked()
		{
			this.Manager.GetUseCase(UseCaseKeys.ProjectNamePrompt).Activate();
		}

		private void OnNewContentLoaded(Project project)
		{
			if (project != null)
			{
				// Any existing entry with the same id is removed first, so reloading a project
				// never leaves it in the list twice.
				var itemsToRemove = this.Projects.Where(p => p.Project.ProjectId == project.ProjectId).ToList();
				foreach (var item in itemsToRemove)
				{
					this.Projects.Remove(item);
				}

				// a new project has been added, we are inserting it and not adding to get back the object
				// so that we can select it if there is currently no selected project
				var newProject = this.content.GetProjectUIWrapper(project.ProjectId, NetworkBufferService.Priority.Normal);

				lock (projectsLock)
				{
					// Placed using SortProjects as the ordering, so the list keeps its current
					// sort without a full rebuild.
					this.Projects.InsertSort(newProject, SortProjects);
				}
				this.UpdateRecentProjectsList();

				if (this.SelectedProject == null)
				{
					this.SelectedProject = newProject;
				}
			}
			else if (project == null)
			{
				// A null project gives no single item to merge, so the whole list is rebuilt from
				// the content service.
				this.UpdateProjectList();
			}

			this.UpdatePublishStatus();
		}

		private void OpenProjectClicked(object project)
		{
			if (project is ProjectUIWrapper p)
			{
				// The previous selection drops to Normal network priority and the new one is
				// raised to High, so loading favours the project being viewed.
				selectedProject?.ResetPriority(content, NetworkBufferService.Priority.Normal);
				this.SelectedProject = p;
				selectedProject.ResetPriority(content, NetworkBufferService.Priority.High);
				// The full project menu closes once a project is picked, and the current edit
				// state is re-applied to the new selection.
				var menu = this.Manager.GetUseCase(UseCaseKeys.FullProjectOpenMenu);
				if(menu.IsActive)
					menu.Deactivate();

				RefreshState(CurrentEditState);
			}
		}

		private void LogOutClicked()
		{
			this.Manager.GetUseCase(UseCaseKeys.LogOut).ActivatePath();
		}

		private void ExitClicked()
		{
			// Shutdown is routed through the dispatcher so it runs on the UI thread.
			dispatcher.Invoke(() => Application.Current.Shutdown());
		}

		private void OnContentUpdated(ProjectUpdatedEventArgs args)
		{
			// Computed before the list changes. With no selection and a null OldValue, both sides
			// are null and this is true, so a creation then selects the new project.
			bool wasSelected = this.SelectedProject?.Project?.ProjectId == args.OldValue?.ProjectId;
			// for create and edit operations we swap the content instead of raising a property changed
			if (args.NewValue != null)
			{
				var itemsToRemove = this.Projects.Where(p => p.Project.ProjectId == args.NewValue.ProjectId)
					.ToList();
				foreach (var item in itemsToRemove)
				{
					this.Projects.Remove(item);
				}

				var updatedProject = this.content.GetProjectUIWrapper(args.NewValue.ProjectId, NetworkBufferService.Priority.Normal);
				if (updatedProject != null)
				{
					lock (projectsLock)
					{
						this.Projects.InsertSort(updatedProject, SortProjects);
					}
				}

				// if edited project is currently selected update selection
				if (wasSelected || args.UpdateType == UpdateType.Created)
				{
					// The project the user was on, or one just created, becomes the selection; a
					// null wrapper from the content service clears the selection.
					this.SelectedProject = updatedProject;
				}
			} // project has been deleted and should be removed
			else if (args.UpdateType == UpdateType.Deleted)
			{
				// UpdateProjectList falls back to the first entry once the deleted project is no
				// longer returned. The step below then replaces that with the newest entry of
				// RecentProjects.
				this.UpdateProjectList();
				this.UpdateRecentProjectsList();

				// if deleted project was currently selected we change selection to the most recent project
				if (wasSelected)
				{
					this.SelectedProject = this.RecentProjects.FirstOrDefault();
				}
			}

			// if a project was created activate the last used state
			if (args.UpdateType == UpdateType.Created)
			{
				this.RefreshState(this.CurrentEditState);
			}

			// to update button visibility in cases when first project was created or last was deleted
			this.UpdatePublishStatus();
			this.UpdateRecentProjectsList();
			RaisePropertyChanged(nameof(IsProjectSelected));
			RaisePropertyChanged(nameof(IsSessionSelected));
		}

		/// <summary>
		/// Rebuilds Projects from the content service in the current sort order. Example: under
		/// "Date", projects modified 3, 1 and 2 hours ago are listed 1, 2, 3 hours ago; any other
		/// order sorts by Title.
		/// </summary>
		private void UpdateProjectList()
		{
			var oldSelected = this.selectedProject;
			// get new project list
			IEnumerable<ProjectUIWrapper> newProjects =
				this.content.GetProjects().Select(p =>
					this.content.GetProjectUIWrapper(p.ProjectId, NetworkBufferService.Priority.Normal));

			// apply sorting to project list
			newProjects = this.ListSortOrder == "Date"
				? newProjects.OrderByDescending(p => p.Project.LastModified)
				: newProjects.OrderBy(p => p.Title);

			// replace current project list with new project list
			lock (projectsLock)
			{
				this.Projects.Clear();
				this.Projects.AddRange(newProjects);
			}

			if (oldSelected != null)
			{
				// try to select project as it was before list update
				// and if not found select null project
				this.SelectedProject = this.Projects.FirstOrDefault(p => p.Project.ProjectId == oldSelected?.Project?.ProjectId);
			}

			// if no project selected select the first one.
			if (this.SelectedProject == null)
			{
				this.SelectedProject = this.Projects.FirstOrDefault();
			}

			// update recent projects list
			this.UpdateRecentProjectsList();
		}

		private void UpdateRecentProjectsList()
		{
			dispatcher.Invoke(() =>
			{
				// Takes the five most recently modified entries of Projects, whatever the list's
				// sort order, or fewer if there are fewer projects. It runs through the dispatcher
				// because RecentProjects is bound to the UI.
				this.RecentProjects.Clear();
				this.RecentProjects.AddRange(
					this.Projects.OrderByDescending(p => p.Project.LastModified).Take(5));
			});
		}

		/// <summary>
		/// Ordering for InsertSort: true when first belongs before second. Under "Date" the newer
		/// project goes first; otherwise titles compare with string.CompareTo, so "Alpha" comes
		/// before "Beta". Equal values return false.
		/// </summary>
		private bool SortProjects(ProjectUIWrapper first, ProjectUIWrapper second)
		{
			return this.ListSortOrder == "Date"
				? first.Project.LastModified > second.Project.LastModified
				: first.Title.CompareTo(second.Title) < 0;
		}

		private void OpenFullProjectMenu()
		{
			// The full menu receives the live Projects collection as its parameter.
			this.Manager.GetUseCase(UseCaseKeys.FullProjectOpenMenu).Activate(Projects);
		}

		private void OnProjectSelected(ProjectUIWrapper project)
		{
			// Skips the use case switch when the selection came from this instance's own setter,
			// where the field is already set.
			if (this.selectedProject != project)
			{
				this.selectedProject = project;
				this.UpdateSelectedProject();
			}
			
			this.UpdatePublishStatus();
			base.RaisePropertyChanged(() => ShowShareHelp);
			base.RaisePropertyChanged(() => ShowPublishHelp);
		}

		private void UpdateSelectedProject()
		{
			// activate path by default, it will do the right thing when this is setting the project because 
			// current path already is UseCaseKeys.WelcomeScreen but when a session is opened and a different 
			// project is selected it will change the path to the correct based on this condition. 
			UseCase useCase;
			// A selection leads to the Playback use case and stores its id; no selection leads to
			// the WelcomeScreen use case and stores Guid.Empty.
			if (this.selectedProject != null)
			{
				useCase = this.Manager.GetUseCase(UseCaseKeys.Playback);
				this.sync.SetSelectedProjectId(this.selectedProject.Project.ProjectId);
			}
			else
			{
				useCase = this.Manager.GetUseCase(UseCaseKeys.WelcomeScreen);
				this.sync.SetSelectedProjectId(Guid.Empty);
			}

			// if we are switching to project and should be in session or playback we need to refresh state 
			if (IsRedactActive is false && IsHighlightActive is false && Manager.GetUseCase(UseCaseKeys.Session).IsActive is false)
			{
				useCase?.Deactivate();
				useCase?.ActivatePath(this.selectedProject);
			}

			// A stored session that belongs to another project, or that no longer resolves while a
			// project is selected, is cleared. For example, a session of project A with project B
			// selected resets the session id to Guid.Empty.
			var sessionProjectId = this.content.GetSession(this.sync.GetSelectedSessionId())?.ProjectId;
			var projectId = this.selectedProject?.Project?.ProjectId;
			if (sessionProjectId != projectId)
			{
				this.sync.SetSelectedSessionId(Guid.Empty);
			}
			this.RaisePropertyChanged(nameof(SelectedProject));
			this.RaisePropertyChanged(nameof(IsSessionSelected));
		}

		#endregion 
		
		private void OpenShareMenu()
		{
			// Opens the share popup for the stored project id at High priority, then marks sharing
			// as done so the share hint disappears.
			this.Manager.GetUseCase(UseCaseKeys.ShareMenuPopup)
				.Activate(this.content.GetProjectUIWrapper(this.sync.GetSelectedProjectId(), NetworkBufferService.Priority.High));
			
			ShowShareHelp = true;
		}
		
		
		/// <summary>
		/// Adapter so the bool payload of IsPublishingChangedEvent can reuse the parameterless
		/// refresh; the value is ignored.
		/// </summary>
		private void UpdatePublishStatus(bool _)
		{ 
			UpdatePublishStatus();
		}

		private void UpdatePublishStatus()
		{
			// The status comes from the project whose id is held in the sync service, not from
			// SelectedProject.
			this.ProjectStatus = this.content.GetProjectStatus(this.content.GetProject(this.sync.GetSelectedProjectId()));
			this.RaisePropertyChanged(nameof(ProjectStatus));
			this.RaisePropertyChanged(nameof(ProjectStatusDescription));
			this.RaisePropertyChanged(nameof(IsProjectSelected));
			this.RaisePropertyChanged(nameof(IsSessionSelected));
		}

		private void PublishClicked()
		{
			logger.Information("Publish button clicked");

			this.RaisePropertyChanged(nameof(ProjectStatusDescription));
			this.RaisePropertyChanged(nameof(ProjectStatus));
			// Publishing is not awaited; only a failed task is handled, by logging its exception.
			this.content.Publish(this.content.GetProject(this.sync.GetSelectedProjectId()))
				.ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
		}

		private void DeleteProjectClick()
		{
			var delResult = DialogService.OpenDialog("DrameDor",
								"Would you like to Delete the Video Bibliography: " + this.SelectedProject.Title + "?", DialogResult.Yes,
								DialogResult.No);


			// Answering No cancels; any other result goes on with the deletion.
			if (delResult.Equals(DialogResult.No))
			{ 
				return;
			}

			logger.Information("Delete button clicked");

			// The delete is not awaited, and ProjectUpdatedEvent with a null NewValue goes out at
			// once. OnContentUpdated therefore takes its Deleted branch and rebuilds the list
			// while the delete may still be running.
			this.content.DeleteProject(this.sync.GetSelectedProjectId())
				.ContinueWith(ex => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
			this.events.GetEvent<ProjectUpdatedEvent>()
				.Publish(new ProjectUpdatedEventArgs(this, UpdateType.Deleted, null, SelectedProject.Project));
		}

		private void ShowTooltip(object text)
		{
			// Parameters that are not strings are ignored.
			string tooltipText = text as string;

			if (tooltipText != null)
			{
				this.events.GetEvent<TooltipEvent>().Publish(tooltipText);
			}
		}

		private void Reauthorise(object obj)
		{
			if (this.isReauthenticating)
			{
				return;
			}
			this.isReauthenticating = true;
			// Published on a network worker thread; WPF windows are made on the UI thread.
			dispatcher.Invoke(() => DialogService.OpenDialog("Error", "Your login session has expired, click ok to renew it", DialogResult.Ok));
			// Both steps go through Invoke in order, so the expiry dialog comes before the login
			// path opens, and the current project is passed to the login use case.
			dispatcher.Invoke(() => this.Manager.GetUseCase(UseCaseKeys.Login).ActivatePath(this.SelectedProject?.Project));
		}

		private void RefreshState(EditState state)
		{
			this.CurrentEditState = state;
			// Only Playback mode recomputes the status from the selection; the change notification
			// for ProjectStatus is raised in every mode.
			if (state == EditState.Playback && this.selectedProject != null)
			{
				this.ProjectStatus = this.content.GetProjectStatus(this.selectedProject.Project);
			}
			this.RaisePropertyChanged(nameof(this.CurrentEditState), nameof(this.IsRedactActive),
				nameof(this.IsHighlightActive), nameof(this.IsPlaybackMode), nameof(this.ProjectStatus));
		}

		private void OpenFeedBackClicked()
		{
			this.Manager.GetUseCase(UseCaseKeys.Feedback).Activate();
		}

		private async Task Unpublish()
		{
			await this.content.Unpublish(this.SelectedProject);
		}


		/// <summary>
		/// Fetched from the notification service on each read; OnActivate raises the change so
		/// bindings pick up the current collection.
		/// </summary>
		public ObservableCollection<Notification> Notifications =>
			this.notifications.GetCurrentNotifications();
	}
}
