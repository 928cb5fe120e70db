namespace DrameDor.Views
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using This.Modularity;
    using This.ViewModels;
    using DrameDor.Events;
    using DrameDor.Services;

    /// <summary>
    /// Interaction logic for TermsAndConditionsView.xaml.
    /// </summary>
    public partial class TermsAndConditionsView : UserControl
    {
        private INotifyPropertyChanged previous;

        /// <summary>
        /// Initializes a new instance of the <see cref="TermsAndConditionsView"/> class.
        /// </summary>
        public TermsAndConditionsView()
        {
            this.InitializeComponent();

            // The data context is usually null at this point, so the DataContextChanged hook below
            // does the real attaching.
            this.previous = (INotifyPropertyChanged)this.DataContext;
            this.DataContextChanged += (sender, args) => this.SubscribeDataContextChanges((INotifyPropertyChanged)args.NewValue);
            this.SubscribeDataContextChanges(this.previous);
        }

        /// <summary>
        /// Reads RTFFilePath once on attach so the box shows the file straight away, then listens
        /// for later changes. The view model must expose a public string property of that name, or
        /// GetProperty returns null and GetValue throws.
        /// </summary>
        private void SubscribeDataContextChanges(INotifyPropertyChanged viewModel)
        {
            if (viewModel == null)
            {
                return;
            }

            var type = viewModel.GetType();

            var property = type.GetProperty("RTFFilePath", BindingFlags.Instance | BindingFlags.Public);
            var value = (string)property.GetValue(viewModel);
            this.UpdateText(value);

            // The handler is moved off the old view model before it goes on the new one, so a
            // replaced data context no longer updates this box and is not kept alive by the
            // subscription.
            if (this.previous != null)
            {
                this.previous.PropertyChanged -= this.OnDataContextChanged;
            }

            this.previous = viewModel;
            if (viewModel != null)
            {
                viewModel.PropertyChanged += this.OnDataContextChanged;
            }
        }

        private void OnDataContextChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only RTFFilePath changes reload the file; every other property change is ignored.
            if (!args.PropertyName.Equals("RTFFilePath", StringComparison.Ordinal))
            {
                return;
            }

            var type = sender.GetType();
            var property = type.GetProperty(args.PropertyName, BindingFlags.Instance | BindingFlags.Public);
            var value = (string)property.GetValue(sender);
            this.UpdateText(value);
        }

        private void UpdateText(string path)
        {
            // The path must point to an existing file, as FileMode.Open throws otherwise. Loading
            // into the selection replaces whatever the selection covers.
            var file = File.Open(path, FileMode.Open);
            file.Position = 0;
            this.RTFBox.Selection.Load(file, DataFormats.Rtf);
            file.Close();
        }
    }

    /// <summary>
    /// TermsAndConditionsViewmodel.
    /// </summary>
    [UseCasePart(UseCaseKeys.TaC, RegionKeys.ModalPopupRegion, typeof(TermsAndConditionsView))]
    public class TermsAndConditionsViewmodel : ViewModelBase
    {
        private bool isUpdated;
        private string rtfFilePath;
        private readonly IContentService content;
        private readonly INotificationService notify;
        private readonly IConfigService config;

        /// <summary>
        /// Gets or sets the command to confirm/agree with the terms.
        /// </summary>
        public ICommand AgreeCommand { get; set; }

        /// <summary>
        /// Gets or sets the command to send feedback.
        /// </summary>
        public ICommand SendFeedbackCommand { get; set; }

        /// <summary>
        /// Gets or sets the part of the text in the modal that is displayed when adding a new project,
        /// this part is about understanding the legal attributes of agreeing.
        /// </summary>
        public string UnderstandSectionText { get; set; }

        /// <summary>
        /// Gets or sets the part of the text in the modal that is displayed when adding a new project,
        /// this part is about agreeing to the legal understanding.
        /// </summary>
        public string AgreeSectionText { get; set; }

        /// <summary>
        /// Gets or sets the subject of the feedback email sent from the modal.
        /// </summary>
        public string FeedbackSubject { get; set; }

        /// <summary>
        /// Gets or sets the body of the feedback email sent from the modal.
        /// </summary>
        public string FeedbackText { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TermsAndConditionsViewmodel"/> class.
        /// </summary>
        /// <param name="contentService">Readwrite service component.</param>
        /// <param name="notificationService">Service for sending notifications.</param>
        /// <param name="configService">Service for setting configurations.</param>
        public TermsAndConditionsViewmodel(IContentService contentService, INotificationService notificationService, IConfigService configService)
        {
            this.AgreeCommand = new SimpleCommand(this.AgreeClicked);
            // Send is enabled only when both subject and text hold non-whitespace characters.
            this.SendFeedbackCommand = new SimpleCommand(this.SendFeedbackClicked, () => !string.IsNullOrWhiteSpace(this.FeedbackSubject) && !string.IsNullOrWhiteSpace(this.FeedbackText));

            this.content = contentService;
            this.notify = notificationService;
            this.config = configService;

            // The terms file is copied from the program folder to the settings folder on every
            // construction, overwriting any copy there; File.Copy throws if the source is missing.
            this.RTFFilePath = Path.Combine(this.config.GetAppSettingsPath(), "TermsAndConditions.Rtf");

            var entryFolder = Environment.ExpandEnvironmentVariables(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            string originalRtfPath = Path.Combine(entryFolder, "TermsAndConditions.Rtf");
            File.Copy(originalRtfPath, this.RTFFilePath, true);
        }

        /// <summary>
        /// Gets or sets the path to the loaded rtf file.
        /// </summary>
        public string RTFFilePath
        {
            get
            {
                return this.rtfFilePath;
            }

            set
            {
                this.rtfFilePath = value;
                this.RaisePropertyChanged();
            }
        }

        /// <inheritdoc/>
        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            // The parameter is stored only when it is a bool; otherwise isUpdated keeps its
            // earlier value.
            if (part.UseCase.Parameter is bool b)
            {
                this.isUpdated = b;
            }
        }

        private void AgreeClicked()
        {
            // Agreement is recorded as DWORD 4 under the current user's key before the edit use
            // case opens.
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Stone", "TAC", App.TermsAgreementVersion, Microsoft.Win32.RegistryValueKind.DWord);
            this.Manager.GetUseCase(UseCaseKeys.Edit).ActivatePath();
        }

        private async Task SendFeedbackClicked()
        {
            await Task.CompletedTask;
            // The request carries an empty dictionary of extra fields.
            await this.content.SendFeedback(this.FeedbackSubject, this.FeedbackText, new System.Collections.Generic.Dictionary<string, string>());
            this.notify.Notify("Feedback sent", Models.NotificationType.Success, "You feedback has been sent to our customer service team, thank you for taking the time to help us improve Stone", null, false);
            // Both fields are cleared and raised together once the send has finished, so the boxes
            // empty and the send command's condition is checked again.
            this.FeedbackSubject = string.Empty;
            this.FeedbackText = string.Empty;
            this.RaisePropertyChanged(nameof(this.FeedbackSubject), nameof(this.FeedbackText));
        }
    }
}
