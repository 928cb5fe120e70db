/*
 * Backs a modal popup that lists projects, lets the user reorder them by a chosen column, and
 * opens one of them. On activation it takes the project collection passed as the use case
 * parameter and publishes that a modal prompt is open, which it clears again on deactivation.
 * Selecting a project stores its id with the synchronisation service, activates the playback use
 * case with that project (or the welcome screen when no service was injected), publishes the
 * selection and closes the menu. Sorting rebuilds the same collection in place and remembers the
 * last column and direction between calls.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using This.ViewModels;
using This.Modularity;
using This.Events;
using This;
using Serilog;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.FullProjectOpenMenu, RegionKeys.ModalPopupRegion, typeof(FullProjectOpenMenuView))]
    public class FullProjectOpenMenuViewModel : ViewModelBase
    {
        private readonly ISynchronisationService sync;
        private readonly IEventAggregator events;
        private readonly ILogger logger;

        public ObservableCollection<ProjectUIWrapper> Projects { get; private set; }

        /// <summary>
        /// Sort state shared across SortProjectsBy calls: the column used last and whether that
        /// sort was descending. Because the column starts as Modified and the flag as false, the
        /// very first Modified request sorts newest first.
        /// </summary>
        private bool lastsortedInverted;
        private ProjectSortOrder lastsortedBy = ProjectSortOrder.Modified;

        public ICommand CloseFullProjectOpenMenuViewCommand { get; set; }

        public ICommand SelectProjectCommand { get; set; }

        public ICommand SortProjectsCommand { get; set; }

        public FullProjectOpenMenuViewModel(ISynchronisationService synchronisationService, IEventAggregator eventAggregator, ILogger logger)
        {
            this.sync = synchronisationService;
            this.events = eventAggregator;
            this.logger = logger;

            // The collection starts empty so bindings have a non-null list until OnActivate
            // supplies the caller's collection.
            Projects = new ObservableCollection<ProjectUIWrapper>();
            RaisePropertyChanged(nameof(Projects));

            CloseFullProjectOpenMenuViewCommand = new SimpleCommand(CloseFullProjectMenu);
            SelectProjectCommand = new SimpleCommand(SelectProject);
            SortProjectsCommand = new SimpleCommand(SortProjectsBy);
        }

        protected override void OnActivate(UseCasePart part)
        {
            // This is published before base activation and paired with a false value in
            // OnDeactivate, so subscribers see the modal prompt as open only while this menu is
            // active.
            events.GetEvent<ModalPromptToggledEvent>().Publish(true);
            base.OnActivate(part);

            // The parameter collection is adopted by reference, not copied, so later sorts reorder
            // the caller's own instance. Any other parameter type keeps the previous collection.
            if (part.UseCase.Parameter is ObservableCollection<ProjectUIWrapper> projects)
            {
                Projects = projects;
            }
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            events.GetEvent<ModalPromptToggledEvent>().Publish(false);
            base.OnDeactivate(part);
        }

        /// <summary>
        /// This is bound through SelectProjectCommand and ignores anything that is not a
        /// ProjectUIWrapper, as well as projects marked deleted. The awaited completed task does no
        /// work, so the rest of the method runs synchronously.
        /// </summary>
        public async Task SelectProject(object p)
        {
            await Task.CompletedTask;

            if (p is ProjectUIWrapper project && !project.IsDeleted)
            {
                var playback = Manager.GetUseCase(UseCaseKeys.Playback);

                // Without a synchronisation service no project id can be stored, so the target
                // switches from playback to the welcome screen use case.
                if (sync != null)
                {
                    sync.SetSelectedProjectId(project.Project.ProjectId);
                }
                else
                {
                    playback = Manager.GetUseCase(UseCaseKeys.WelcomeScreen);
                }

                // The target is deactivated before being activated with the project as its path.
                // Both calls are skipped if the lookup returned null.
                playback?.Deactivate();
                playback?.ActivatePath(project);

                var openMenu = Manager.GetUseCase(UseCaseKeys.FullProjectOpenMenu);

                if (openMenu.IsActive)
                {
                    openMenu.Deactivate();
                }

                events.GetEvent<ProjectSelectedEvent>().Publish(project);
                logger.Information($"Opened project {project.Title} ({project.Project.ProjectId})");
                Manager.GetUseCase(UseCaseKeys.FullProjectOpenMenu).Deactivate();
            }
        }

        private void CloseFullProjectMenu()
        {
            Manager.GetUseCase(UseCaseKeys.FullProjectOpenMenu).Deactivate();
        }

        /// <summary>
        /// This is bound through SortProjectsCommand, and a parameter that is not a
        /// ProjectSortOrder does nothing. A column sorts descending only when it repeats the
        /// previous column and that previous sort was ascending; otherwise it sorts ascending. For
        /// example, choosing Title three times after the default state gives A to Z, then Z to A,
        /// then A to Z again.
        /// </summary>
        private void SortProjectsBy(object by)
        {
            if (by is ProjectSortOrder order)
            {
                List<ProjectUIWrapper> list = null;
                switch (order)
                {
                    case ProjectSortOrder.Modified:
                        if (order == lastsortedBy && !lastsortedInverted)
                        {
                            list = Projects.OrderByDescending(p => p.Project.LastModified).ToList();
                        }
                        else
                        {
                            list = Projects.OrderBy(p => p.Project.LastModified).ToList();
                        }
                        break;
                    case ProjectSortOrder.Title:
                        if (order == lastsortedBy && !lastsortedInverted)
                        {
                            list = Projects.OrderByDescending(p => p.Title).ToList();
                        }
                        else
                        {
                            list = Projects.OrderBy(p => p.Title).ToList();
                        }
                        break;
                    case ProjectSortOrder.Sessions:
                        if (order == lastsortedBy && !lastsortedInverted)
                        {
                            list = Projects.OrderByDescending(p => p.Sessions).ToList();
                        }
                        else
                        {
                            list = Projects.OrderBy(p => p.Sessions).ToList();
                        }
                        break;
                    case ProjectSortOrder.ResearachDuration:
                        if (order == lastsortedBy && !lastsortedInverted)
                        {
                            list = Projects.OrderByDescending(p => p.ResearchDuration).ToList();
                        }
                        else
                        {
                            list = Projects.OrderBy(p => p.ResearchDuration).ToList();
                        }
                        break;
                    case ProjectSortOrder.Highlights:
                        if (order == lastsortedBy && !lastsortedInverted)
                        {
                            list = Projects.OrderByDescending(p => p.Highlights).ToList();
                        }
                        else
                        {
                            list = Projects.OrderBy(p => p.Highlights).ToList();
                        }
                        break;
                    case ProjectSortOrder.Published:
                        if (order == lastsortedBy && !lastsortedInverted)
                        {
                            // Booleans order false before true, so the descending branch lists
                            // published projects first.
                            list = Projects.OrderByDescending(p => p.Project.IsPublished).ToList();
                        }
                        else
                        {
                            list = Projects.OrderBy(p => p.Project.IsPublished).ToList();
                        }
                        break;
                    // An unlisted enum value leaves list null, so the collection is untouched, but
                    // the sort state below is still updated.
                    default:
                        break;
                }

                if (list != null)
                {
                    // Clearing and refilling keeps the same ObservableCollection instance that the
                    // view and the caller hold, instead of assigning a new one.
                    Projects.Clear();
                    Projects.AddRange(list);
                }

                // A repeat of the same order toggles the direction; another order starts ascending.
                lastsortedInverted = order == lastsortedBy && !lastsortedInverted;
                lastsortedBy = order;
            }
        }
    }
}
