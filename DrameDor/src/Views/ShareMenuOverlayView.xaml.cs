namespace DrameDor.Views
{
    using This.Events;
    using This.Modularity;
    using This.ViewModels;
    using System.Windows.Controls;
    using DrameDor.Events;
    using System.Windows.Input;
    using DrameDor.Models;

    /// <summary>
    /// Interaction logic for ShareMenuOverlayView.xaml.
    /// </summary>
    public partial class ShareMenuOverlayView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShareMenuOverlayView"/> class.
        /// </summary>
        public ShareMenuOverlayView()
        {
            this.InitializeComponent();
        }
    }

    /// <summary>
    /// ShareMenuOverlayViewModel.
    /// </summary>
    [UseCasePart(UseCaseKeys.ShareMenuPopup, RegionKeys.ModalPopupRegion, typeof(ShareMenuOverlayView))]
    public class ShareMenuOverlayViewModel : ViewModelBase
    {
        private readonly IEventAggregator events;

        /// <summary>
        /// Gets or sets the project being shared.
        /// </summary>
        public ProjectUIWrapper Project { get; set; }

        /// <summary>
        /// Gets or sets the command to close the overlay.
        /// </summary>
        public ICommand CancelCommand { get; set; }

        /// <summary>
        /// Gets or sets the command to copy the project URL.
        /// </summary>
        public ICommand CopyUrlCommand { get; set; }

        /// <summary>
        /// Gets or sets the command to copy the project HTML.
        /// </summary>
        public ICommand CopyHtmlCommand { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShareMenuOverlayViewModel"/> class.
        /// </summary>
        /// <param name="eventAggregator">The eventaggregator.</param>
        public ShareMenuOverlayViewModel(IEventAggregator eventAggregator)
        {
            this.events = eventAggregator;
        }

        /// <inheritdoc/>
        protected override void OnActivate(UseCasePart part)
        {
            // The base activation runs first so the part's state is in place before the commands
            // are rebuilt and the modal-open event is raised.
            base.OnActivate(part);

            // Attempt to convert the parameter passed to the usecase part.
            if (part.UseCase.Parameter is ProjectUIWrapper project)
            {
                // Commands are created only when the parameter is a ProjectUIWrapper; otherwise
                // they keep their earlier values, which stay null on a first activation, and the
                // buttons bound to them do nothing.
                this.Project = project;
                this.CancelCommand = new SimpleCommand(this.CloseOverlay);
                this.CopyUrlCommand = new SimpleCommand(() => { this.Project.CopyUrl(); });
                this.CopyHtmlCommand = new SimpleCommand(() => { this.Project.CopyHtml(); });
            }

            // Notify of a modal prompt open, to the rest of the application.
            this.events.GetEvent<ModalPromptToggledEvent>().Publish(true);
        }

        /// <summary>
        /// Every open publishes true and this close publishes false; the two must stay paired, or
        /// listeners keep treating a modal as open.
        /// </summary>
        private void CloseOverlay()
        {
            // The use case is deactivated before modal-closed is published, so listeners reacting
            // to false find the overlay already gone.
            this.Manager.GetUseCase(UseCaseKeys.ShareMenuPopup).Deactivate();

            this.events.GetEvent<ModalPromptToggledEvent>().Publish(false);
        }
    }
}
