/*
 * Drives a modal prompt that either creates a new project or renames an existing one, depending on
 * which of its two use cases opened it. On activation it reads an optional project wrapper from
 * the use case parameter and prefills the name and description from it. It also publishes events
 * that flag the modal as open and disable the main buttons, and deactivation publishes the
 * reverse. Confirm either saves the edited wrapper and announces the change, or creates a project
 * and announces it as selected, and then closes the prompt. Cancel only closes it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;
using Serilog.Events;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Controls.Dialogs;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using Glossary = SharedFunctions.Glossary;

namespace DrameDor.Views
{
    /// <summary>
    /// Both prompt keys map to the same view and view model; OnActivate tells them apart by the key
    /// that activated it.
    /// </summary>
    [UseCasePart(UseCaseKeys.ProjectNamePrompt, RegionKeys.ModalPopupRegion, typeof(ProjectNamePromptView))]
    [UseCasePart(UseCaseKeys.ProjectRenamePrompt, RegionKeys.ModalPopupRegion, typeof(ProjectNamePromptView))]
    public class ProjectNamePromptViewModel : ViewModelBase
    {
        private readonly IEventAggregator events;
        private readonly IContentService content;
        public ICommand ConfirmCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        /// <summary>
        /// Set on the first confirm and cleared on each activation, so one opening of the prompt
        /// does its save or create at most once.
        /// </summary>
        private bool debounce = false;

        public ProjectNamePromptViewModel(
            IEventAggregator eventAggregator,
            IContentService contentService)
        {
            this.events = eventAggregator;
            this.content = contentService;
            // Confirm stays disabled while the name is blank or whitespace, after a confirm has
            // already run, or while the description is over its limit.
            this.ConfirmCommand = new SimpleCommand(this.ConfirmClicked,
                () => !string.IsNullOrWhiteSpace(this.ProjectName) && !this.debounce && this.ProjectDescriptionError is null);
            this.CancelCommand = new SimpleCommand(this.CancelClicked);
            this.WindowTitle = "New Video Bibliography";
            this.LoadingSpinnerVisibility = Visibility.Hidden;
        }

        protected override void OnActivate(UseCasePart part)
        {
            events.GetEvent<ModalPromptToggledEvent>().Publish(true);

            this.IsRenaming = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.ProjectRenamePrompt;

            this.projectWrapper = base.CurrentPart.UseCase.Parameter as ProjectUIWrapper;
            this.IsPublished = projectWrapper?.Project?.IsPublished == true;
            // A rename has nothing to edit without a wrapper, so it fails at once; a new-project
            // prompt may run with none.
            if (this.projectWrapper is null && this.IsRenaming)
            {
                throw new InvalidOperationException("Called rename project without a project parameter");
            }

            if (this.projectWrapper != null)
            {
                this.ProjectName = projectWrapper.Project.Title;
                this.ProjectDescription = projectWrapper.Description;
            }

            base.OnActivate(part);

            // Cleared after base activation so that a prompt reopened after an earlier confirm
            // accepts input again.
            this.debounce = false;
            events.GetEvent<DisableMainButtonsEvent>().Publish(true);
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            events.GetEvent<ModalPromptToggledEvent>().Publish(false);
            base.OnDeactivate(part);
            events.GetEvent<DisableMainButtonsEvent>().Publish(false);
        }

        public string ProjectName { get; set; } = "";
        private string projectDescription;
        private ProjectUIWrapper projectWrapper;

        public string ProjectDescription
        {
            get => this.projectDescription;
            set
            {
                this.projectDescription = value;
                this.ValidateProjectDescription();
                this.RaisePropertyChanged();
                this.ValidateProjectDescription();
                this.RaisePropertyChanged(() => this.ProjectDescriptionError);
            }
        }

        private void ValidateProjectDescription()
        {
            // Counts the characters of the string: 561 gives the error, 560 or fewer clears it,
            // and a null description compares as false and clears it too.
            if (this.ProjectDescription?.Length > 560) 
                this.ProjectDescriptionError = "Limited to 560 characters";
            else
                this.ProjectDescriptionError = null;
        }

        public string ProjectDescriptionError { get; set; }

        public Visibility LoadingSpinnerVisibility { get; set; }

        public bool IsRenaming { get; private set; }

        public bool IsPublished { get; set; }
        public string WindowTitle { get; set; }

        private void CancelClicked()
        {
            base.Manager.GetUseCase(CurrentPart.UseCase.Key).Deactivate();
        }

        private void ConfirmClicked()
        {
            // The spinner is shown before the debounce check, so a repeated click still shows it
            // before the prompt closes.
            this.LoadingSpinnerVisibility = Visibility.Visible;
            RaisePropertyChanged(nameof(LoadingSpinnerVisibility));

            if (!this.debounce)
            {
                this.debounce = true;
                if (this.IsRenaming)
                {
                    projectWrapper.Title      = ProjectName;
                    projectWrapper.Description = projectDescription;
                    content.Save(projectWrapper.Project);
                    events.GetEvent<ProjectUpdatedEvent>()
                        .Publish(new ProjectUpdatedEventArgs(this, UpdateType.Changed, projectWrapper.Project, projectWrapper.Project));
                }
                else
                {
                    var project = content.NewProject(null, ProjectName, projectDescription);
                    events.GetEvent<ProjectSelectedEvent>().Publish(content.GetProjectUIWrapper(project.ProjectId, NetworkBufferService.Priority.Normal));
                }
            }

            // Runs whether or not the work above ran, so the prompt closes on every confirm.
            base.Manager.GetUseCase(CurrentPart.UseCase.Key).Deactivate();
        }
    }
}
