/*
 * The view model for the feedback popup, which sends a subject and message through the content
 * service with optional attachments: the current log, the settings file and a DxDiag system
 * report. The report comes from running dxdiag into a temp file on a background task. That task
 * starts at construction and runs again on activation if an earlier run left no file, and the file
 * is deleted on deactivation. Sending waits for that task, builds the attachments from the three
 * checkboxes, then notifies, clears the fields and closes the popup.
 */
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using DrameDor.Services;
using DrameDor.Views;
using System.IO;
using Serilog;
using System.Windows.Input;
using System.Threading.Tasks;
using SharedFunctions;
using System;
using System.Net.Mail;
using DrameDor.Models;
using System.Diagnostics;
using Newtonsoft.Json;
using This.Logging;
using DrameDor.Utils;
using System.Windows;
using System.Collections.Generic;

namespace DrameDor.Views
{
	[UseCasePart(UseCaseKeys.Feedback, RegionKeys.ModalPopupRegion, typeof(FeedbackView))]
	public class FeedbackViewModel : ViewModelBase
	{
		private readonly IEventAggregator events;
		private readonly IContentService content;
		private readonly INotificationService notify;
		private readonly IConfigService config;
		private readonly ILogger logger;

		public ICommand ConfirmCommand { get; set; }
		public ICommand CancelCommand { get; set; }
		public ICommand OpenFileCommand { get; set; }
		public bool IsUploading { get; set; } = false;
		/// <summary>
		/// Null until GetDXDiagFile succeeds; set back to null once OnDeactivate deletes the file.
		/// </summary>
		private string dxDiagPath;
		private readonly string settingsPath;
		private readonly string logPath;
		private Task specsTask;
		/// <summary>
		/// Becomes true after a send attempt with a blank field; only then can the validation
		/// messages appear.
		/// </summary>
		private bool showErrors;

		public bool SendLogs { get; set; } = true;
		public bool SendSpecs { get; set; } = true;
		public bool SendSettings { get; set; } = true;

		public FeedbackViewModel(
			IEventAggregator eventAggregator,
			IContentService contentService,
			INotificationService notificationService,
			IConfigService configService,
			ILogger logger)
		{
			this.events = eventAggregator;
			this.content = contentService;
			this.notify = notificationService;
			this.config = configService;
			this.logger = logger;

			this.ConfirmCommand = new SimpleCommand(this.SendFeedbackClicked);
			this.CancelCommand = new SimpleCommand(this.CancelClicked);
			this.OpenFileCommand = new SimpleCommand((p) => OnOpenFile(p));

			// Runs dxdiag on the thread pool so construction does not wait; an exception stays in
			// the task until it is awaited.
			this.specsTask = Task.Run(() => GetDXDiagFile());
			this.settingsPath = config.GetSettingsFile();
			this.logPath = LoggerService.GetCurrentLog();
		}

		protected override void OnActivate(UseCasePart part)
		{
			this.events.GetEvent<ModalPromptToggledEvent>().Publish(true);
			// Reruns only when the last run finished without leaving a path, whether it failed or
			// its file was deleted on an earlier close; a run still in progress is left alone.
			if (this.specsTask.IsCompleted && this.dxDiagPath == null)
			{
				this.specsTask = Task.Run(() => GetDXDiagFile());
			}
			base.OnActivate(part);
			this.IsUploading = false;
		}

		protected override void OnDeactivate(UseCasePart part)
		{
			this.events.GetEvent<ModalPromptToggledEvent>().Publish(false);
			// Deleting the report here means each opening gets a fresh one.
			if (this.dxDiagPath != null && File.Exists(this.dxDiagPath))
			{
				File.Delete(this.dxDiagPath);
				this.dxDiagPath = null;
			}
			base.OnDeactivate(part);
		}

		private string feedbackSubject;

		public string FeedbackSubject
		{
			get
			{
				return this.feedbackSubject;
			}

			set
			{
				this.feedbackSubject = value;
				// Raising the visibility means a shown error hides as soon as text is typed.
				RaisePropertyChanged(() => this.SubjectErrorVisibility);
			}
		}

		private string feedbackText;

		public string FeedbackText
		{
			get
			{
				return this.feedbackText;
			}

			set
			{
				this.feedbackText = value;
				RaisePropertyChanged(() => this.MessageErrorVisibility);
			}
		}

		private void OnOpenFile(object p)
		{

			// Opens the chosen file in its default application through the shell; unknown
			// parameters are ignored.
			switch (p as string)
			{
				case "log":
					if (File.Exists(this.logPath))
					{
						Process.Start(new ProcessStartInfo
						{
							FileName = this.logPath,
							UseShellExecute = true
						});
					}
					else
					{
						this.notify.Notify("Log file not found", NotificationType.Failure, "The log file was not found at the location " + this.logPath);
					}
					break;

				case "specs":
					// File.Exists returns false for a null path, so a report that is not yet ready
					// leads to the failure notice.
					if (File.Exists(this.dxDiagPath))
					{
						Process.Start(new ProcessStartInfo
						{
							FileName = this.dxDiagPath,
							UseShellExecute = true
						});
					}
					else
					{
						this.notify.Notify("Failed to get machine specs", NotificationType.Failure, "Failed to load maching specifications from DXDiag");
					}
					break;

				case "settings":
					if (File.Exists(this.settingsPath))
					{
						Process.Start(new ProcessStartInfo
						{
							FileName = this.settingsPath,
							UseShellExecute = true
						});
					}
					else
					{
						this.notify.Notify("Settings file not found", NotificationType.Failure, "The settings file was not found at the location " + this.settingsPath);
					}
					break;

				default:
					break;
			}
		}

		private void GetDXDiagFile()
		{
			var psi = new ProcessStartInfo();

			// if this is a 32bit process on a 64bit machine
			if (IntPtr.Size == 4 && Environment.Is64BitOperatingSystem)
			{
				psi.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "sysnative", "dxdiag.exe");
			}
			else
			{
				psi.FileName = Path.Combine(Environment.SystemDirectory, "dxdiag.exe");
			}

			// GetTempFileName creates an empty file, and dxdiag's /x switch writes its XML report
			// into it.
			var path = Path.GetTempFileName();

			psi.Arguments = "/x \"" + path + "\"";

			using (var proc = Process.Start(psi))
			{
				proc.WaitForExit();
				// A non-zero exit throws and leaves dxDiagPath null; the exception surfaces where
				// the task is awaited.
				if (proc.ExitCode != 0)
					throw new InvalidOperationException("DXDIAG failed with exit code " + proc.ExitCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}

			this.dxDiagPath = path;
		}

		private void CancelClicked()
		{
			this.Manager.GetUseCase(UseCaseKeys.Feedback).Deactivate();
		}

		public Visibility SubjectErrorVisibility => this.showErrors && string.IsNullOrWhiteSpace(this.FeedbackSubject)
			 ? Visibility.Visible
			 : Visibility.Collapsed;

		public Visibility MessageErrorVisibility => this.showErrors && string.IsNullOrWhiteSpace(this.FeedbackText)
			 ? Visibility.Visible
			 : Visibility.Collapsed;

		private async Task SendFeedbackClicked()
		{
			// Blank fields turn on the error messages and stop the send.
			if (string.IsNullOrWhiteSpace(this.FeedbackSubject) || string.IsNullOrWhiteSpace(this.FeedbackText))
			{
				this.showErrors = true;
				RaisePropertyChanged(() => this.MessageErrorVisibility);
				RaisePropertyChanged(() => this.SubjectErrorVisibility);
				return;
			}

			// Stops a second click from sending twice while an upload is in progress.
			if (this.IsUploading)
			{
				return;
			}

			this.IsUploading = true;
			RaisePropertyChanged(() => this.IsUploading);

			// If the dxdiag task threw, the feedback is sent without specs.
			try
			{
				// Waiting here ensures dxDiagPath has its final value before the attachments are
				// chosen.
				await this.specsTask;
			}
			catch (Exception)
			{
			}

			// Keys name each attachment and values are file paths; unchecked or missing files are
			// left out.
			var filesToSend = new Dictionary<string, string>();
			if (this.SendLogs && this.logPath != null)
			{
				filesToSend.Add("Log", this.logPath);
			}
			if (this.SendSpecs && this.dxDiagPath != null)
			{
				filesToSend.Add("SystemSpecs", this.dxDiagPath);
			}
			if (this.SendSettings && this.settingsPath != null)
			{
				filesToSend.Add("UserSettings", this.settingsPath);
			}
			await this.content.SendFeedback(this.FeedbackSubject, this.FeedbackText, filesToSend);

			this.notify.Notify("Feedback sent", NotificationType.Success, "You feedback has been sent to our development team, thank you for taking the time to help us improve Stone");
			// Clears the form so the next opening starts empty.
			this.FeedbackSubject = string.Empty;
			this.FeedbackText = string.Empty;
			this.RaisePropertyChanged(nameof(FeedbackSubject), nameof(FeedbackText));
			this.Manager.GetUseCase(UseCaseKeys.Feedback).Deactivate();
		}
	}
}
