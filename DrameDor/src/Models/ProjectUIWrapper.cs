/*
 * Presents a Project to the UI. On construction it loads the project's sessions and chunks from
 * IContentService to compute totals. It then starts background requests for the embed HTML and the
 * first session's poster, raising PropertyChanged as each arrives. Title and Description edits
 * write back to the Project and save it once sync is enabled, which the constructor does last.
 * Commands open the public page, copy its URL or embed HTML, or delete the project after
 * confirmation and publish ProjectUpdatedEvent. ResetPriority reissues the background requests at
 * a new priority.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using MainDBEntities.Models;
using SharedFunctions;
using DrameDor.Configuration;
using DrameDor.Controls.Dialogs.DialogService;
using DrameDor.Events;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;
using This.Events;
using This.Internal;
using This.ServiceLocation;
using static DrameDor.Services.NetworkBufferService;

namespace DrameDor.Models
{
	public class ProjectUIWrapper : INotifyPropertyChanged, ISyncObject
	{
		private TimeSpan reasearchDuration;
		private int numSessions;
		private int highlights;

		private readonly IContentService content;
		private readonly IEventAggregator events;
		private readonly IConfigService config;
		private readonly IDispatcherWrapper dispatcher;
		private Priority currentPriority;
		private System.Collections.Generic.List<Session> sessions;
		private Task<string> thumbnailTask;
		private bool isSyncEnabled;

		public event PropertyChangedEventHandler PropertyChanged;

		public ICommand OpenProjectPageCommand { get; }
		public ICommand CopyUrlCommand { get; }
		public ICommand CopyHtmlCommand { get; }
		public ICommand DeleteCommand { get; }
		public Action<ProjectUIWrapper> ImageLoadedCallback { get; set; }

		public Project Project { get; }
		public bool IsDeleted { get; private set; }
		public string ProjectPageUrl => config.Get<string>(ConfigKeys.Website) + "public/research/" + Project.PublishedId;
		public string WidgetUrl => config.Get<string>(ConfigKeys.Website) + "widget/" + Project.PublishedId;
		public string WebUrlPart => config.Get<string>(ConfigKeys.Website) ?? "";
		public static string LocalUrlPart => "http://localhost:3000/";
		public static string PreviewUrlPart => "preview/";
		public static string ProjectPageUrlPart => "public/research/";
		public bool IsEmpty => Sessions == 0;
		public BitmapImage FirstPoster { get; set; }
		public string LastModifiedString => Project.LastModified.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
		public string EmbedHtml { get; set; } = "Loading";

		public ProjectUIWrapper(Project project, IContentService contentService, IEventAggregator eventAggregator, IConfigService configService,
			IDispatcherWrapper dispatcher, Priority priority = Priority.Normal)
		{
			// Only project and contentService are checked; the event aggregator, config service
			// and dispatcher are stored as given.
			Guard.ThrowArgumentNullException(project);
			Guard.ThrowArgumentNullException(contentService);

			Project = project;
			content = contentService;
			events = eventAggregator;
			config = configService;
			this.dispatcher = dispatcher;

			OpenProjectPageCommand = new SimpleCommand(() => ViewOnline(), null);
			CopyUrlCommand = new SimpleCommand(CopyUrl, null);
			CopyHtmlCommand = new SimpleCommand(CopyHtml, null);
			DeleteCommand = new SimpleCommand(DeleteProject, null);

			UpdateValues(content, priority);

			// These are raised before the poster task finishes, so FirstPoster is usually still
			// null here; the continuation in UpdateRequests raises them again.
			RaisePropertyChanged("FirstPoster");
			RaisePropertyChanged("Sessions");
			RaisePropertyChanged("IsEmpty");

			EnableSync();
		}

		public string Title
		{
			get => Project.Title;
			set
			{
				Project.Title = value;
				RaisePropertyChanged("Title");
				if (isSyncEnabled)
				{
					ServiceLocator.Current.GetInstance<IContentService>().Save(Project);
				}
			}
		}
		public string Description
		{
			get => Project.Description;
			set
			{
				Project.Description = value;
				RaisePropertyChanged("Description");
				if (isSyncEnabled)
				{
					ServiceLocator.Current.GetInstance<IContentService>().Save(Project);
				}
			}
		}

		public int ResearchDuration => (int)reasearchDuration.TotalMilliseconds;
		public int Sessions => numSessions;
		public int Highlights => highlights;

		public void UpdateValues(IContentService content, Priority priority)
		{
			sessions = content.GetSessions(Project.ProjectId);

			// chunks is a deferred query, so Sum and Count each enumerate it, calling GetChunks
			// again for every session. A LocalChunk's ResearchDuration is zero for a highlight.
			// Otherwise it is the duration times the undercrank ratio, minus 53000 ms, and never
			// below zero. A 60000 ms chunk at ratio 1 adds 7000.
			var chunks = sessions.SelectMany(s => content.GetChunks(s.SessionId));
			reasearchDuration = TimeSpan.FromMilliseconds(chunks.Sum(c => c.ResearchDuration));
			highlights = chunks.Count(c => c.Chunk.IsHighlight);
			numSessions = sessions.Count;

			UpdateRequests(content, priority);
		}

		// Split into its own method so you can change the priority of existing requests
		private void UpdateRequests(IContentService content, Priority priority)
		{
			// Embed HTML is fetched only for published projects. Otherwise, or if the fetch fails,
			// EmbedHtml stays "Loading", which is then what CopyHtml copies.
			if (Project.IsPublished)
			{
				Task.Run(() => content.GetEmbedHtml(Project.ProjectId, priority))
					.ContinueWith(t =>
					{
						if (t.IsCompletedSuccessfully)
						{
							EmbedHtml = t.Result;
							// Raised on the task's thread, not through the dispatcher.
							RaisePropertyChanged("EmbedHtml");
						}
					});
			}
			UpdateAsync(content, priority).ContinueWith(t =>
			{
				// This runs whether UpdateAsync succeeded or faulted, and it sends the
				// notifications through the dispatcher.
				dispatcher.Invoke(() =>
				{
					RaisePropertyChanged("FirstPoster");
					RaisePropertyChanged("Sessions");
					RaisePropertyChanged("IsEmpty");
				});
			});

		}
		public void ViewOnline(bool useLocal = false, bool isPreview = false)
		{
			string url = (useLocal ? LocalUrlPart : WebUrlPart) +
				(isPreview ? PreviewUrlPart : ProjectPageUrlPart) +
				Project.PublishedId;

			ProcessStartInfo info = new ProcessStartInfo(url) { UseShellExecute = true };
			Process.Start(info);
		}
		public void CopyUrl()
		{
			System.Windows.Clipboard.SetText(ProjectPageUrl);
		}
		public void CopyHtml()
		{
			System.Windows.Clipboard.SetText(EmbedHtml);
		}

		public async Task DeleteProject()
		{
			var result = DialogService.OpenDialog("DrameDor", Glossary.DeleteProjectWarning, DialogResult.Yes, DialogResult.No);
			// Only an explicit No cancels; any other dialog result goes on to delete.
			if (result.Equals(DialogResult.No))
			{
				return;
			}

			// IsDeleted is set and announced before the service call, so the UI reacts at once.
			// The event is published only after DeleteProject completes.
			IsDeleted = true;
			RaisePropertyChanged("IsDeleted");

			await content.DeleteProject(Project.ProjectId);

			events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Deleted, null, Project));
		}

		public void ResetPriority(IContentService content, Priority priority)
		{
			// Requests are reissued only when the priority differs from the last one recorded
			// here. The constructor does not record its starting priority.
			if (currentPriority != priority)
			{
				currentPriority = priority;
				UpdateRequests(content, priority);
			}
		}

		public void EnableSync()
		{
			isSyncEnabled = true;
		}

		private async Task UpdateAsync(IContentService content, Priority priority)
		{
			// High is passed through unchanged; any other level has its underlying enum value
			// reduced by one.
			Priority priorityLessOne = priority == Priority.High ? priority : priority - 1;
			
			// The poster comes from the session with the lowest Index. With no sessions,
			// Guid.Empty is requested.
			thumbnailTask = content.GetSessionPosterLocation(sessions.OrderBy(s => s.Index).FirstOrDefault()?.SessionId ?? Guid.Empty, priorityLessOne);

			FirstPoster = ImageUtils.CreateNonLockingBitmap(await thumbnailTask);
		}
		private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
