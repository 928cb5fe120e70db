/*
 * Runs the settings page. It picks a tab, sets the tab's title, activates the matching settings
 * use case, and decides when the Done command may leave the page. A boolean use-case parameter
 * starts the tutorial flow, in which exit stays blocked and the main buttons stay disabled until a
 * merchandise validation event reports valid input. Leaving the page goes to playback of the
 * currently selected project. Deactivation re-enables the main buttons and signals that the
 * application page is closed.
 */
using System.Windows;
using System.Windows.Input;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using static DrameDor.UseCaseKeys;

namespace DrameDor.Views {
    [UseCasePart(Settings, RegionKeys.ApplicationPageRegion, typeof(SettingsView))]
    public class SettingsViewModel : ViewModelBase {
        private bool isTutorial;

        private string title;

        private UserUIWrapper user;

        private readonly ISynchronisationService sync;

        private readonly IContentService content;
        private readonly IEventAggregator events;

        public ICommand DoneButtonCommand { get; set; }

        public ICommand ChangeSelectionCommand { get; set; }

        public SettingsTabEnum CurrentSelection { get; set; }

        public ICommand OpenFeedbackCommand { get; set; }

        public bool CanExit { get; set; }

        public SettingsViewModel(ISynchronisationService synchronisationService,
                                    IContentService contentService,
                                    IEventAggregator eventAggregator) {
            sync = synchronisationService;
            content = contentService;
            events = eventAggregator;

            // CanExecute reads CanExit, which is a plain property, so a change takes effect only
            // when WPF requeries commands, as MerchandiseValidationChanged forces it to.
            DoneButtonCommand = new SimpleCommand(OnExit, () => CanExit);
            ChangeSelectionCommand = new SimpleCommand(ChangeSelection, null);
            OpenFeedbackCommand = new SimpleCommand(() => OpenFeedBackClicked(), null);
        }

        protected override void OnActivate(UseCasePart part) {
            events.GetEvent<MerchandiseSettingsValidationEvent>().Subscribe(MerchandiseValidationChanged);
            base.OnActivate(part);
            // Any bool parameter, true or false, takes this branch, so exit stays blocked until
            // validation passes. IsTutorial must be set before ChangeSelection, which reads it to
            // choose the tutorial setup use case.
            if (part.UseCase.Parameter is bool isnew) {
                // work out which use case to come back to
                IsTutorial = isnew;
                CanExit = false;
                ChangeSelection(SettingsTabEnum.User);
                events.GetEvent<DisableMainButtonsEvent>().Publish(true);
            }
            else {
                IsTutorial = false;
                ChangeSelection(SettingsTabEnum.User);
                CanExit = true;
            }

            events.GetEvent<ApplicationPageEvent>().Publish(true);
        }

        protected override void OnDeactivate(UseCasePart part) {
            base.OnDeactivate(part);
            events.GetEvent<ApplicationPageEvent>().Publish(false);

            events.GetEvent<DisableMainButtonsEvent>().Publish(false);
        }

        public UserUIWrapper User {
            get {
                return this.user;
            }
            set {
                this.user = value;
                RaisePropertyChanged(nameof(User));
            }
        }

        public bool IsTutorial {
            get {
                return this.isTutorial;
            }
            private set {
                this.isTutorial = value;
            }
        }

        public string Title {
            get { return this.title; }
            set {
                this.title = value;
                this.RaisePropertyChanged(() => Title);
            }
        }

        private void MerchandiseValidationChanged(bool valid) {
            CanExit = valid;
            this.RaisePropertyChanged(() => CanExit);
            // Without this requery, the Done button would keep its old enabled state after
            // validation changes.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        private void ChangeSelection(object changeTo) {
            // Command parameters that are not a SettingsTabEnum are ignored. Tab values other than
            // User and AV update CurrentSelection but keep the current title and use case.
            if (changeTo is SettingsTabEnum tabValue) {
                this.CurrentSelection = tabValue;
                this.RaisePropertyChanged(() => this.CurrentSelection);
                switch (tabValue) {
                    case SettingsTabEnum.User:
                        Title = "Video and Link";
                        Manager.GetUseCase(IsTutorial ? MerchandiseSetupTutorial : MerchandiseSetup).ActivatePath();
                        break;
                    case SettingsTabEnum.AV:
                        Title = "A V";
                        Manager.GetUseCase(AVSettings).ActivatePath();
                        break;
                }
            }
        }

        private void OpenFeedBackClicked() {
            // nav to feedback page
            Manager.GetUseCase(Feedback).Activate();
        }

        private void OnExit() {
            events.GetEvent<DisableMainButtonsEvent>().Publish(false);
            // Leaves for playback of the selected project, loaded at normal network priority.
            Manager.GetUseCase(Playback).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId(), NetworkBufferService.Priority.Normal));
        }
    }
}
