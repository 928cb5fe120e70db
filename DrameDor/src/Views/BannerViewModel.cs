/*
 * Drives the banner shown in the highlight and redact use cases. On activation it records whether
 * the Redact use case is running, and that choice sets the banner text. ExitModeCommand leaves the
 * mode. If any video sections are still being edited it first asks the user, then publishes a
 * switch to the Playback edit state and activates the Playback use case for the selected project.
 */
using System.Linq;
using System.Windows.Input;

using This.Events;
using This.Modularity;
using This.ViewModels;

using SharedFunctions;
using DrameDor.Services;
using DrameDor.Events;
using DrameDor.Controls.Dialogs.DialogService;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.AddHighlights, RegionKeys.BannerRegion, typeof(BannerView))]
    [UseCasePart(UseCaseKeys.Redact, RegionKeys.BannerRegion, typeof(BannerView))]
    public class BannerViewModel : ViewModelBase
    {
        private readonly ISynchronisationService sync;
        private readonly IContentService content;
        private readonly IEventAggregator events;

        public bool IsRedactMode { get; private set; }
        /// <summary>
        /// For example, redact mode gives "R E D A C T   M O D E".
        /// </summary>
        public string Text => ((this.IsRedactMode ? "R E D A C T" : "H I G H L I G H T") + "   M O D E");
        public ICommand ExitModeCommand { get; private set; }

        public BannerViewModel(ISynchronisationService synchronisationService, IContentService contentService, IEventAggregator eventAggregator)
        {
            this.ExitModeCommand = new SimpleCommand(ExitMode);
            this.sync = synchronisationService;
            this.content = contentService;
            this.events = eventAggregator;
        }

        protected override void OnActivate(UseCasePart part)
        {
            // Any use case key other than Redact, including AddHighlights, shows the highlight
            // text.
            this.IsRedactMode = (UseCaseKeys)part.UseCase.Key == UseCaseKeys.Redact;
            base.OnActivate(part);
        }

        private void ExitMode()
        {
            // Only show the dialog if there are any edited highlights (i.e. not saved)
            if (sync.GetVideoSectionsEditing().Any())
            {
                DialogResult result = DialogService.OpenDialog("Warning", Glossary.BackDialogWarning, new DialogResult[] { DialogResult.Yes, DialogResult.No });
                // Answering No leaves the mode and the unsaved edits as they are.
                if (result.Equals(DialogResult.No)) return;
            }

            // The edit state is switched to Playback before the Playback use case is activated.
            events.GetEvent<ChangeEditStateEvent>().Publish(EditState.Playback);
            base.Manager.GetUseCase(UseCaseKeys.Playback).ActivatePath(content.GetProjectUIWrapper(sync.GetSelectedProjectId(), NetworkBufferService.Priority.Normal));
        }
    }
}
