/*
 * The view model behind a modal popup that adds a local video or audio file to the selected
 * project. A file arrives by drag-and-drop or a browse dialog, and setting FilePath loads a shell
 * thumbnail, checks the extension against two static lists and fills a default title. Confirming
 * needs a path, a title, a provenance choice and empty error text. It then creates a project if
 * none is selected, hands the file to the processing service, publishes a project update and
 * closes the popup, optionally opening the highlights use case. IsVideoProcessing and debounce
 * together block repeated confirms while work runs.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Win32;
using System;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Controls.Behaviours;
using DrameDor.Events;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using DrameDor.Utils;
using System.Reflection;
using SharedFunctions;
using System.Linq;
using DrameDor.Models;
using Serilog;

namespace DrameDor.Views
{
	/// <summary>
	/// Ties this view model to the AddExternalMedia use case, shown in the modal popup region with
	/// ExternalMediaView.
	/// </summary>
	[UseCasePart(UseCaseKeys.AddExternalMedia, RegionKeys.ModalPopupRegion, typeof(ExternalMediaView))]
	public class ExternalMediaViewModel : ViewModelBase, IFileDropTarget
	{
		/// <summary>
		/// Result of GetFileType; Unsupported covers both a missing extension and one found in
		/// neither list.
		/// </summary>
		private enum FileType
		{
			Unsupported,
			Video,
			Audio
		}

		public ICommand ConfirmCommand { get; set; }
		public ICommand CancelCommand { get; set; }
		public ICommand BrowseCommand { get; set; }
		public ICommand ProvenanceButtonCommand { get; set; }
		public bool IsVideoProcessing { get; set; }
		public bool IsFileSelected { get; set; }
		public string ErrorText { get; set; }
		public ProgressDetailContainer<int> Progress { get; set; }

		private readonly IEventAggregator events;
		private readonly IContentService content;
		private readonly IConfigService config;
		private readonly ISynchronisationService sync;
		private readonly INotificationService notify;
		private readonly ProcessingService processing;
		private readonly IDispatcherWrapper dispatcher;
		private readonly ILogger logger;

		/// <summary>
		/// Set when a confirm starts work and cleared on failure or in OnActivate; while it is set,
		/// a further confirm returns at once without doing anything.
		/// </summary>
		private bool debounce;

		/// <summary>
		/// Stays empty until SetProvenance records "owned" or "allowed"; ConfirmCommand is disabled
		/// while it is empty, and only "owned" reaches processing as true.
		/// </summary>
		private string provenanceSelection = "";
		public ExternalMediaViewModel(
			IEventAggregator eventAggregator,
			IContentService contentService,
			IConfigService configService,
			ISynchronisationService synchronisationService,
			INotificationService notificationService,
			ProcessingService processingService,
			IDispatcherWrapper dispatcher,
			ILogger logger)
		{
			this.events = eventAggregator;
			this.content = contentService;
			this.config = configService;
			this.sync = synchronisationService;
			this.notify = notificationService;
			this.processing = processingService;
			this.dispatcher = dispatcher;
			this.logger = logger;

			// Example: with an existing .mp4 selected, title "Clip", provenance "allowed" and no
			// error text, confirm is enabled; its parameter decides whether the highlights view
			// opens afterwards.
			this.ConfirmCommand = new SimpleCommand((object gotoHighlight) => this.ConfirmClicked(gotoHighlight), () => !string.IsNullOrWhiteSpace(this.FilePath) && !this.IsVideoProcessing && !string.IsNullOrWhiteSpace(this.MediaTitle) && this.provenanceSelection != "" && string.IsNullOrWhiteSpace(this.ErrorText));
			this.CancelCommand = new SimpleCommand(this.CancelClicked, () => !this.IsVideoProcessing);
			this.BrowseCommand = new SimpleCommand(this.Browse, () => !this.IsVideoProcessing);
			this.ProvenanceButtonCommand = new SimpleCommand((button) => SetProvenance(button), () => !this.IsVideoProcessing);

			// Shares the processing service's progress container, so progress reported there shows
			// in this view.
			this.Progress = processingService.Progress;
		}

		protected override void OnActivate(UseCasePart part)
		{
			// Announces that a modal is open (OnDeactivate announces false), then clears flags so
			// a previous confirm cannot leave this popup locked.
			this.events.GetEvent<ModalPromptToggledEvent>().Publish(true);
			base.OnActivate(part);
			// After a successful confirm, this is the only place debounce is cleared.
			this.debounce = false;
			this.IsVideoProcessing = false;
		}

		protected override void OnDeactivate(UseCasePart part)
		{
			this.events.GetEvent<ModalPromptToggledEvent>().Publish(false);
			base.OnDeactivate(part);
		}
		private string filePath;

		public string FilePath
		{
			get
			{
				return filePath;
			}
			set
			{
				this.filePath = value;
				RaisePropertyChanged(nameof(FilePath));
				// A blank or missing path only clears the preview; IsFileSelected and ErrorText
				// keep their previous values.
				if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
					this.FilePreview = null;
				else
				{
					// The shell thumbnail becomes the session image for video files.
					this.FilePreview = (ShellFile.FromFilePath(value) as ShellFile).Thumbnail.BitmapSource;
					// IsFileValid also sets ErrorText, which gates ConfirmCommand; the field was
					// assigned above, so GetFileType reads this new path.
					this.IsFileSelected = IsFileValid(value);
					RaisePropertyChanged(nameof(IsFileSelected));

					// The title is only defaulted when empty, so a typed title survives picking
					// another file; "C:\clips\match.mp4" gives "match".
					if (string.IsNullOrWhiteSpace(this.MediaTitle))
						this.MediaTitle = Path.GetFileNameWithoutExtension(filePath);
				}
			}
		}

		private BitmapSource filePreview;

		public BitmapSource FilePreview
		{
			get
			{
				return this.filePreview;
			}
			set
			{
				this.filePreview = value;
				RaisePropertyChanged(nameof(FilePreview));
			}
		}

		private string mediaTitle;

		public string MediaTitle
		{
			get
			{
				return this.mediaTitle;
			}
			set
			{
				this.mediaTitle = value;
				RaisePropertyChanged(nameof(MediaTitle));
			}
		}

		/// <summary>
		/// Any other string or a non-string parameter leaves the previous selection in place.
		/// </summary>
		private void SetProvenance(object button)
		{
			if (button is string buttonClicked)
			{
				if (buttonClicked == "owned")
					this.provenanceSelection = buttonClicked;
				if (buttonClicked == "allowed")
					this.provenanceSelection = buttonClicked;
			}
		}


		/// <summary>
		/// Writes the reason for rejection to ErrorText and returns true only when no reason was
		/// set.
		/// </summary>
		private bool IsFileValid(string path)
		{
			this.ErrorText = string.Empty;
			if (!File.Exists(path))
				this.ErrorText = "File not found";
			else if (GetFileType() == FileType.Unsupported)
				this.ErrorText = "Media type not supported";

			RaisePropertyChanged(nameof(ErrorText));

			return string.IsNullOrWhiteSpace(this.ErrorText);
		}

		/// <summary>
		/// Classifies this.filePath, not a parameter. Example: "Song.MP3" gives ".MP3", then "mp3";
		/// it is not in the video list, it is in the audio list, so the result is Audio. The video
		/// list is checked first, so an extension in both lists counts as video.
		/// </summary>
		private FileType GetFileType()
		{
			string extension = Path.GetExtension(this.filePath);
			if (string.IsNullOrEmpty(extension))
				return FileType.Unsupported;

			// get a substring of our file path excluding the "." and convert to lower case
			string fileExtension = extension[1..].ToLower(System.Globalization.CultureInfo.InvariantCulture);

			// scan video list
			if (Array.FindIndex(SupportedVideoExtensions, x => x.ToLower(System.Globalization.CultureInfo.InvariantCulture) == fileExtension) >= 0)
				return FileType.Video;

			// scan audio list
			if (Array.FindIndex(SupportedAudioExtensions, x => x.ToLower(System.Globalization.CultureInfo.InvariantCulture) == fileExtension) >= 0)
				return FileType.Audio;

			return FileType.Unsupported;
		}

		/// <summary>
		/// Matched case-insensitively without the leading dot; only whether an index is found
		/// matters, so repeated entries do not change the result.
		/// </summary>
		public static string[] SupportedVideoExtensions { get; } = {
			"str","aa","aax","ac3","acm","adf","adp","dtk","ads","ss2","adx","aea","afc","aix","al","ape","apl","mac","aptx","aptxhd","aqt","ast","obu","avi","avs","avr","avs","avs2","avs3","bfstm","bcstm","bit","bmv","brstm",
			"cdg","cdxl","xl","c2","302","daud","str","adp","dav","dss","dts","dtshd","dv","dif","cdata","eac3","paf","fap","flm","flv","fsb","fwse","g722","722","tco","rco","g723_1","g729","genh","gsm","h261","h26l","h264",
			"264","avc","hca","hevc","h265","265","idf","ifv","cgi","ipu","sf","ircam","ivr","kux","669","amf","ams","dbm","digi","dmf","dsm","dtm","far","gdm","ice","imf","it","j2b","m15","mdl","med","mmcmp","mms","mo3",
			"mod","mptm","mt2","mtm","nst","okt","plm","ppm","psm","pt36","ptm","s3m","sfx","sfx2","st26","stk","stm","stp","ult","umx","wow","xm","xpk","flv","dat","lvf","m4v","mkv","mk3d","mka","mks","mca","mcc",
			"mjpg","mjpeg","mpo","j2k","mlp","mods","moflex","mov","mp4","3gp","3g2","mj2","psp","m4b","ism","ismv","isma","f4v","m2a","mpa","mpc","mjpg","mpl2","sub","msf","mtaf","ul","musx","mvi","mxg","v","nist","sph",
			"nsp","nut","obu","oma","omg","aa3","pjs","pvf","yuv","cif","qcif","rgb","rt","rsd","rsd","rso","sw","sb","smi","sami","sbc","msbc","sbg","scc","sdr2","sds","sdx","ser","shn",
			"vb","son","sln","mjpg","stl","sub","sub","sup","svag","svs","tak","thd","tta","ans","art","asc","diz","ice","nfo","vt","ty","ty+","uw","ub","v210","yuv10","vag","vc1","rcv","viv","idx","vpk","vqf","vql","vqe","vtt","wsd","xmv","xvag","yop","y4m" };

		/// <summary>
		/// Audio files get a bundled background image instead of a thumbnail.
		/// </summary>
		public static string[] SupportedAudioExtensions { get; } = {
			"aac","ogg","wav","mp3","flac","m4a","wma","mp2" };


		/// <summary>
		/// Closes the popup; the command is disabled while processing.
		/// </summary>
		private void CancelClicked()
		{
			this.Manager.GetUseCase(UseCaseKeys.AddExternalMedia).Deactivate();
		}

		/// <summary>
		/// Disables the main buttons, guards with debounce, makes sure a project is selected,
		/// processes the file and then closes the popup.
		/// </summary>
		private async Task ConfirmClicked(object gotoHighlight)
		{
			// Only a boxed bool true opens the highlights view; null or any other type counts as
			// false.
			bool openHighlightView = (gotoHighlight as bool?) ?? false;
			this.IsVideoProcessing = true;
			this.events.GetEvent<DisableMainButtonsEvent>().Publish(true);
			this.RaisePropertyChanged(nameof(IsVideoProcessing));

			try
			{
				if (!debounce)
				{
					debounce = true;
					// Guid.Empty means no project is selected, so a new project is created and
					// selected to receive the session.
					if (this.sync.GetSelectedProjectId() == Guid.Empty)
					{
						this.sync.SetSelectedProjectId(this.content.NewProject().ProjectId);
					}

					// The inner catch handles processing failures and the outer one handles
					// failures in project selection. Both re-enable the main buttons and clear
					// IsVideoProcessing and debounce so the user can retry.
					try
					{
						await ProcessFile();
					}
					catch (Exception e)
					{
						this.notify.Notify("Error processing external media file", NotificationType.Failure, "Error processing external media file " + this.FilePath, e);
						this.events.GetEvent<DisableMainButtonsEvent>().Publish(false);
						this.IsVideoProcessing = false;
						RaisePropertyChanged(nameof(IsVideoProcessing));
						debounce = false;
						return;
					}
				}
				else
				{
					return;
				}
			}
			catch (Exception e)
			{
				this.notify.Notify("Error processing external media file", NotificationType.Failure, "Error processing external media file " + this.FilePath, e);
				this.events.GetEvent<DisableMainButtonsEvent>().Publish(false);
				this.IsVideoProcessing = false;
				RaisePropertyChanged(nameof(IsVideoProcessing));
				debounce = false;
				return;
			}

			// Success path: debounce stays set until the next OnActivate, so the closed popup
			// cannot confirm again.
			this.events.GetEvent<DisableMainButtonsEvent>().Publish(false);
			if (openHighlightView)
				this.Manager.GetUseCase(UseCaseKeys.AddHighlights).ActivatePath(this.content.GetProjectUIWrapper(this.sync.GetSelectedProjectId(), NetworkBufferService.Priority.Normal));

			this.Manager.GetUseCase(UseCaseKeys.AddExternalMedia).Deactivate();
			this.IsVideoProcessing = false;
			this.RaisePropertyChanged(nameof(IsVideoProcessing));
		}

		/// <summary>
		/// Adds the file as a new session in the selected project, selects that session, announces
		/// the project change and records the upload.
		/// </summary>
		private async Task ProcessFile()
		{
			var isAudio = GetFileType() == FileType.Audio;
			var image = this.FilePreview;

			// if using an audio file, use the preset external audio image
			if (isAudio)
			{
				// The background image is read from an Images folder next to the executing
				// assembly.
				string imagePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Images", "ExternalAudioBackground.png");
				image = ImageUtils.CreateNonLockingBitmap(imagePath);
			}

			// The owned flag is true only for "owned"; "allowed" passes false.
			MainDBEntities.Models.Session newSession = await this.processing.AddExternalMedia(
				FilePath,
				MediaTitle,
				isAudio ? image : this.FilePreview,
				this.sync.GetSelectedProjectId(),
				provenanceSelection == "owned",
				isAudio);

			// The project is fetched after the session is added, so the event carries it.
			var project = this.content.GetProject(this.sync.GetSelectedProjectId());
			this.sync.SetSelectedSessionId(newSession.SessionId);
			this.events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Created, project));

			// track the newly added external media file
			await this.content.TrackSessionUploaded(newSession.SessionId);
		}

		/// <summary>
		/// Drops are ignored while processing, an empty list is ignored, and only the first of
		/// several files is used.
		/// </summary>
		public void OnFilesDropped(string[] files)
		{
			if (IsVideoProcessing)
				return;

			string path = files.FirstOrDefault();
			if (path == null)
				return;

			this.FilePath = path;
		}

		public void Browse()
		{
			// The dialog runs through the dispatcher wrapper. On OK, setting FilePath triggers the
			// same validation as a drop, and the folder is remembered for the next browse.
			dispatcher.Invoke(() =>
			{
				var dialog = new OpenFileDialog()
				{
					InitialDirectory = string.IsNullOrWhiteSpace(sync.GetLastDirectoryBrowsed()?.FullName) ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) : sync.GetLastDirectoryBrowsed().FullName
				};
				if (dialog.ShowDialog() == true)
				{
					this.FilePath = dialog.FileName;
					sync.SetLastDirectoryBrowsed(new DirectoryInfo(Path.GetDirectoryName(dialog.FileName)));
				}
			});
		}
	}
}
