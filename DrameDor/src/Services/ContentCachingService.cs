/*
 * Keeps an in-memory cache of a user's projects, sessions, chunks and video sections, each stored
 * as an (Actual, Local, isChanged) triple: Actual holds the last known server state, Local holds
 * what the user sees and edits, and isChanged marks Local as holding unsent edits.
 * GetContentForUser fills the cache from the server, then LoadChanges lays edits saved by an
 * earlier run on top. The Save overloads either send an edit to the server at once or, when the
 * parent project is published, hold it in Local and flag the project changed. Publish later sends
 * held edits through CommitAll, waits for the server, and reloads the project through ResetAll. A
 * dispatcher timer writes changed entries to a per-user JSON file every two minutes, and ClearAll
 * and Dispose write it too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;
using MainDBEntities.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using SharedFunctions;
using SharedFunctions.Utils;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;
using Project = MainDBEntities.Models.Project;
using Session = MainDBEntities.Models.Session;
using Timer = System.Timers.Timer;

namespace DrameDor.Services
{
	public class ContentCachingService : IDisposable, IContentCachingService
	{
		/// <summary>
		/// Set only here, to true, so a published parent always sends the Save overloads down the
		/// branch that holds edits locally.
		/// </summary>
		private readonly bool storeChangesLocally = true;
		private readonly IApiFileService api;
		private readonly IConfigService config;
		private readonly INotificationService notification;
		private readonly This.Events.IEventAggregator events;
		private readonly IDispatcherWrapper dispatcher;
		private readonly ILogger logger;
		/// <summary>
		/// Keyed by chunk id. A null Local with isChanged true marks a chunk deleted by
		/// DeleteSession and not yet committed.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, (LocalChunk Actual, LocalChunk Local, bool isChanged)> localChunks;
		private readonly ConcurrentDictionary<Guid, (Session Actual, Session Local, bool isChanged)> sessions;
		private readonly ConcurrentDictionary<Guid, (Project Actual, Project Local, bool isChanged)> projects;
		/// <summary>
		/// Keyed by session id, not section id; each value holds every section of one session.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, (List<VideoSectionUIModel> Actual, List<VideoSectionUIModel> Local, bool isChanged)> videoSections;
		/// <summary>
		/// Keyed by project id while a Publish call runs. It holds the project snapshot, the
		/// notification shown during publishing, and whether the project was already published with
		/// changes, which picks the "Updated!" wording at the end.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, (Project Project, Notification Notification, bool isPublishedChanged)> publishingProjects;
		/// <summary>
		/// Runs SaveChanges on the wrapped dispatcher every two minutes at Background priority.
		/// </summary>
		private readonly DispatcherTimer autoSaveTimer;
		/// <summary>
		/// True while GetContentForUser loads. The Save overloads then return at once, and
		/// MarkProjectChanged only sets flags, without stamping LastModified or raising events.
		/// </summary>
		private bool isInitialising;
		/// <summary>
		/// Static, so one lock serialises the first server fetch in GetVideoSections across all
		/// instances.
		/// </summary>
		private static readonly SemaphoreLocker videoSectionsLocker = new SemaphoreLocker();
		/// <summary>
		/// True while the CheckSessionPublishStatus loop runs. FinaliseSession reads it so it
		/// starts only one loop, and Publish waits on queued sessions only when it is set.
		/// </summary>
		private bool isCheckingSessionStatus;
		/// <summary>
		/// Session ids sent for prepublishing whose server copy has no PublishedStreamUrl yet.
		/// </summary>
		private readonly ConcurrentBag<Guid> prepublishingSessions;

		/// <summary>
		/// These three paths are static and so shared by every instance; the constructor sets the
		/// first two.
		/// </summary>
		public static string LocalSaveDirectory { get; set; }
		public static string LocalChangesDirectory { get; set; }
		/// <summary>
		/// Set to LocalChangesDirectory plus the user id on each LoggedInEvent and cleared by
		/// ClearAll; SaveChanges and LoadChanges do nothing while it is null.
		/// </summary>
		public static string UserLocalChangesDirectory { get; set; }

		/// <summary>
		/// Resolves each directory the same way. A configured value has its environment variables
		/// expanded; otherwise a subfolder of the app settings path is used, and if
		/// GetAppSettingsPath throws, a folder under LocalApplicationData is used.
		/// </summary>
		public ContentCachingService(IApiFileService apiFileService, IConfigService configService, INotificationService notificationService, This.Events.IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, ILogger logger)
		{
			this.api = apiFileService;
			this.config = configService;
			this.notification = notificationService;
			this.events = eventAggregator;
			this.dispatcher = dispatcher;
			this.logger = logger;

			this.projects = new ConcurrentDictionary<Guid, (Project Actual, Project Local, bool isChanged)>();
			this.localChunks = new ConcurrentDictionary<Guid, (LocalChunk Actual, LocalChunk Local, bool isChanged)>();
			this.sessions = new ConcurrentDictionary<Guid, (Session Actual, Session Local, bool isChanged)>();
			this.videoSections = new ConcurrentDictionary<Guid, (List<VideoSectionUIModel> Actual, List<VideoSectionUIModel> Local, bool isChanged)>();
			this.publishingProjects = new ConcurrentDictionary<Guid, (Project Project, Notification Notification, bool isPublishedChanged)>();

			// Find the save location
			var localSave = this.config.Get<string>(ConfigKeys.LocalSaveDirectory, null);
			// An empty or whitespace config value counts as unset.
			if (string.IsNullOrWhiteSpace(localSave))
			{
				try
				{
					LocalSaveDirectory = Path.Combine(this.config.GetAppSettingsPath(), "SavedContent");
				}
				catch
				{
					LocalSaveDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"DrameDor\SavedContent");
				}
			}
			else
			{
				// For example, a value such as %LOCALAPPDATA%\Content is expanded to the current
				// user's full path.
				LocalSaveDirectory = Environment.ExpandEnvironmentVariables(localSave);
			}

			// Find the local changes location
			var localChangesDir = this.config.Get<string>(ConfigKeys.LocalChangesDirectory, null);
			if (string.IsNullOrWhiteSpace(localChangesDir))
			{
				try
				{
					LocalChangesDirectory = Path.Combine(this.config.GetAppSettingsPath(), "LocalChanges");
				}
				catch
				{
					LocalChangesDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"DrameDor\LocalChanges");
				}
			}
			else
			{
				LocalChangesDirectory = Environment.ExpandEnvironmentVariables(localChangesDir);
			}

			// Only the changes root is created here; per-user folders are created by SaveChanges.
			Directory.CreateDirectory(LocalChangesDirectory);
			this.events.GetEvent<LoggedInEvent>().Subscribe(id => UserLocalChangesDirectory = Path.Combine(LocalChangesDirectory, id));

			// The timer is built on the wrapped dispatcher, so SaveChanges runs on that
			// dispatcher's thread.
			this.autoSaveTimer = new DispatcherTimer(TimeSpan.FromMinutes(2), DispatcherPriority.Background, (_, _) => this.SaveChanges(), this.dispatcher.InternalDispatcher);
			this.autoSaveTimer.Start();
			this.prepublishingSessions = new ConcurrentBag<Guid>();
		}

		/// <summary>
		/// Saves first, so changed entries reach the per-user file while UserLocalChangesDirectory
		/// is still set. Nulling it afterwards makes later SaveChanges calls from the timer or
		/// Dispose return without writing until the next login.
		/// </summary>
		public void ClearAll()
		{
			this.SaveChanges();
			this.projects.Clear();
			this.localChunks.Clear();
			this.sessions.Clear();
			this.publishingProjects.Clear();
			UserLocalChangesDirectory = null;
		}

		/// <summary>
		/// True from the moment Publish registers a project until it removes it, whether it
		/// succeeds or fails.
		/// </summary>
		public bool GetIsPublishing()
		{
			return this.publishingProjects.Any();
		}

		#region Init Data

		/// <summary>
		/// Expects each server item to have a "project" token and a "sessions" array, with each
		/// session holding a "session" token and a "chunks" array. Every entry is stored unchanged,
		/// with Local as a clone of Actual. A chunk with a bad duration is re-measured and, if that
		/// fails, deleted on the server. A session with no chunk tokens is pruned locally and on
		/// the server.
		/// </summary>
		public async Task GetContentForUser()
		{
			try
			{
				// Set before the first await, so Save calls made elsewhere during loading are
				// ignored instead of treating server data as edits.
				this.isInitialising = true;
				var serverProjects = await api.GetUserContent();

				foreach (var projectToken in serverProjects)
				{
					// Deserialise projects from server
					var project = projectToken["project"].ToObject<Project>();
					this.projects[project.ProjectId] = (project, project.Clone(), false);

					// Save content by session
					var sessions = projectToken["sessions"];
					foreach (var sessionToken in sessions)
					{
						var session = sessionToken["session"].ToObject<Session>();
						this.sessions[session.SessionId] = (session, session.Clone(), false);

						// Save chunks by session
						var chunks = sessionToken["chunks"];
						foreach (var chunkToken in chunks)
						{
							var chunk = chunkToken.ToObject<Chunk>();
							var localChunk = new LocalChunk(chunk, null);
							// GetChunkLocalPath looks up the session and project in the cache,
							// which works here because both were stored just above.
							localChunk.LocalFilePath = this.GetChunkLocalPath(chunk);
							// Stored before the duration check so that RefreshChunkDuration,
							// through DownloadChunkFile, finds the entry and sets its download
							// flags.
							this.localChunks[chunk.ChunkId] = (localChunk, localChunk.CloneSyncObject(), false);

							// Catches zero and negative durations.
							if (!(chunk.Duration > 0))
							{
								this.logger.Error($"ERROR: A segment was fetched from the server with an incorrect duration, it may be corrupted. Name:{chunk.Title} Id:{chunk.ChunkId}\nAttempting to recover.");
								// Re-measures the file and writes the duration to the server,
								// changing the stored Actual in place. It returns null when the
								// file measures zero.
								localChunk = await this.RefreshChunkDuration(localChunk);
							}

							if (localChunk != null)
							{
								// Stored again so Local is cloned from the corrected duration.
								this.localChunks[chunk.ChunkId] = (localChunk, localChunk.CloneSyncObject(), false);
							}
							else
							{
								await api.DeleteChunk(chunk.ChunkId);
								this.localChunks.TryRemove(chunk.ChunkId, out _);
								this.notification.Notify($"{chunk.Title} could not be recovered", NotificationType.Failure, $"A corrupted segment was found in the project and had to be deleted. Name:{chunk.Title} Id:{chunk.ChunkId}");
							}
						}

						// Counts the chunk tokens from the server, so a session whose chunks were
						// all deleted during recovery is kept.
						if (!chunks.Any())
						{
							// Prune sessions that don't have chunks
							this.sessions.TryRemove(session.SessionId, out _);
							await api.DeleteSession(session.SessionId);
						}
					}
				}

				// Runs while isInitialising is still true, so restored edits flag their projects
				// without new timestamps or events.
				await this.LoadChanges();
			}
			catch (Exception e)
			{
				// The first failure stops the whole load, and whatever was cached up to that point
				// stays.
				this.logger.Error(e, "Error processing user data from server");
			}

			// Reset outside the try, so it also runs after a failure.
			this.isInitialising = false;
		}

		#endregion

		#region Service Updates

		/// <summary>
		/// Cases: an unknown project must be unpublished and is uploaded. A known published project
		/// whose Title or Description differs from Actual is held in Local with isChanged set and
		/// is not sent. Other known projects are sent with Update unless they are unpublished and
		/// unchanged. For example, a published project passed back unchanged still reaches Update.
		/// </summary>
		public void Save(Project project)
		{
			if (this.isInitialising)
			{
				// Don't save if the service is setting up data
				return;
			}

			if (this.projects.ContainsKey(project.ProjectId))
			{
				// the project is already stored on the client
				(Project Actual, Project Local, _) = this.projects[project.ProjectId];
				if (Actual == null)
				{
					throw new InvalidOperationException("The client stored a published project that has not come from the server or local cache");
				}

				// DeepCompare looks only at Title and Description, so an edit to any other field
				// alone counts as unchanged.
				var projectIsChanged = !ContentCachingService.DeepCompare(project, Actual);
				if (project.IsPublished && this.storeChangesLocally)
				{
					// Keep both the unpublished and modified values
					if (projectIsChanged)
					{
						if (!this.isInitialising)
						{
							project.LastModified = DateTime.UtcNow;
							// The caller's instance itself becomes Local, so later edits to it
							// change the cache directly.
							this.projects[project.ProjectId] = (Actual, project, true);
						}
						return;
					}
				}
				else
				{
					if (!projectIsChanged)
					{
						return;
					}
				}
			}
			else
			{
				if (project.IsPublished)
				{
					throw new InvalidOperationException("The client stored a published project that has not come from the server or local cache");
				}
				// The upload is not awaited, and a failure is only logged; the cache entry is
				// written at once, with Actual as a clone.
				this.api.Upload(project).ContinueWith(ex => this.logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
				this.projects[project.ProjectId] = (project.Clone(), project, false);
				return;
			}

			// Reached by a changed unpublished project or an unchanged published one; Actual
			// becomes a clone of what was sent, and isChanged is cleared.
			this.api.Update(project).ContinueWith(ex => this.logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
			this.projects[project.ProjectId] = (project.Clone(), project, false);
		}

		/// <summary>
		/// The parent project must be cached or this throws. A change in
		/// OriginalResearchDurationSeconds is always written to both cached copies and sent at
		/// once, even for a published parent. The other fields follow the same rules as
		/// Save(Project), with differences held locally under a published parent.
		/// </summary>
		public async Task Save(Session session)
		{
			if (this.isInitialising)
			{
				// Don't save if the service is setting up data
				return;
			}

			// parentProject is the cached Local instance itself, not a clone, so
			// MarkProjectChanged stamps LastModified on the cache's object.
			var parentProject = this.projects.ContainsKey(session.ProjectId) ? this.projects[session.ProjectId].Local : throw new InvalidOperationException("The client stored a session that does not belong to any project");

			if (this.sessions.ContainsKey(session.SessionId))
			{
				var (Actual, Local, isChanged) = this.sessions[session.SessionId];
				if (Actual.OriginalResearchDurationSeconds != session.OriginalResearchDurationSeconds)
				{
					// A zero never overwrites a known duration: incoming 0 with Actual 120 keeps
					// 120, while incoming 90 with Actual 120 stores 90.
					int nonZeroDuration = session.OriginalResearchDurationSeconds != 0 ? session.OriginalResearchDurationSeconds : Actual.OriginalResearchDurationSeconds;
					Actual.OriginalResearchDurationSeconds = nonZeroDuration;
					Local.OriginalResearchDurationSeconds = nonZeroDuration;
					await this.api.Update(Actual);
				}

				// Compared after the duration sync, so a duration-only change counts as unchanged.
				// DeepCompare for sessions checks Title, IsChangedSinceLastPublished,
				// IsExternalUpload, UserClaimsCopyright and IsAudioOnly.
				var sessionIsChanged = !ContentCachingService.DeepCompare(session, Actual);
				if (parentProject.IsPublished && this.storeChangesLocally)
				{
					if (sessionIsChanged)
					{
						// Changes will need to be committed at the time the project is published
						if (!this.isInitialising)
						{
							this.sessions[session.SessionId] = (Actual, session.Clone(), true);
							this.MarkProjectChanged(parentProject);
						}
						return;
					}
				}
				else
				{
					if (!sessionIsChanged)
					{
						return;
					}
				}
			}
			else
			{
				// Upload the session to the server if don't have it locally
				this.api.Upload(session).ContinueWith(ex => this.logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted).ConfigureAwait(false);
				// Both copies are clones, so the caller's later edits to its instance are not seen
				// until it is saved again.
				this.sessions[session.SessionId] = (session.Clone(), session.Clone(), false);
				return;
			}
			// The cache is marked clean before the awaited Update, so if Update throws, the
			// exception reaches the caller with the entry already reset.
			this.sessions[session.SessionId] = (session.Clone(), session.Clone(), false);
			await this.api.Update(session);
		}

		/// <summary>
		/// With init set, a video-bio chunk not yet cached is only added, without upload or checks.
		/// A known chunk whose title differs under a published parent is held locally. Otherwise
		/// server writes happen only when the local file exists and upload is true.
		/// </summary>
		public void Save(LocalChunk localChunk, bool init = false, bool upload = true)
		{
			if (this.isInitialising)
			{
				// Don't save if the service is setting up data
				return;
			}

			if (localChunk.IsVideoBio && init)
			{
				if (!this.localChunks.ContainsKey(localChunk.Chunk.ChunkId))
				{
					this.localChunks.TryAdd(localChunk.Chunk.ChunkId, (localChunk.CloneSyncObject(), localChunk.CloneSyncObject(), false));
					return;
				}
			}

			if (!(localChunk.Chunk.Duration > 0))
			{
				this.logger.Error($"ERROR: A chunk was created with an incorrect duration, it may be corrupted. Name:{localChunk.Chunk.Title} Id:{localChunk.Chunk.ChunkId}\nAttempting to recover.");
				this.RefreshChunkDuration(localChunk);
			}

			var session = this.GetSession(localChunk.Chunk.SessionId);
			// A session missing from the cache gives Guid.Empty here, so parentProject comes back
			// null and the chunk takes the branch that writes to the server.
			var parentProject = this.GetProject(session?.ProjectId ?? Guid.Empty);
			if (this.localChunks.ContainsKey(localChunk.Chunk.ChunkId))
			{
				var (Actual, Local, isChanged) = this.localChunks[localChunk.Chunk.ChunkId];

				// Chunk comparison looks only at Chunk.Title.
				var chunkHasChanged = !ContentCachingService.DeepCompare(localChunk, Actual);
				if (parentProject?.IsPublished == true && this.storeChangesLocally)
				{
					if (chunkHasChanged)
					{
						this.MarkProjectChanged(parentProject);
						// The caller's instance becomes Local, so it is shared with the cache from
						// here on.
						this.localChunks[localChunk.Chunk.ChunkId] = (Actual, localChunk, true);
						return;
					}
				}
				else
				{
					if (!chunkHasChanged)
					{
						return;
					}
				}
			}
			else
			{
				// A new chunk with no local file, or with upload false, is neither sent nor
				// cached.
				if (localChunk.LocalFileExists && upload)
				{
					this.api.Upload(localChunk).ContinueWith(ex => this.logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted).ConfigureAwait(false);
					// Actual is a copy, so the caller's later edits to its instance show as changes.
					this.localChunks[localChunk.Chunk.ChunkId] = (localChunk.CloneSyncObject(), localChunk, false);
				}
				return;
			}
			// A changed chunk under an unpublished parent is updated and reset only when its file
			// exists and upload is true; otherwise its entry stays as it was.
			if (localChunk.LocalFileExists && upload)
			{
				this.api.Update(localChunk.Chunk).ContinueWith(ex => this.logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted).ConfigureAwait(false);
				this.localChunks[localChunk.Chunk.ChunkId] = (localChunk.CloneSyncObject(), localChunk, false);
			}
		}

		/// <summary>
		/// Redaction sections are ignored. A chunk-highlight section shares its id with a chunk,
		/// copies its title onto that chunk, and is saved as the chunk. Other sections are kept in
		/// the per-session list, but only when the session is cached.
		/// </summary>
		public void Save(VideoSectionUIModel videoSection)
		{
			if (this.isInitialising)
			{
				// Don't save if the service is setting up data
				return;
			}

			if (videoSection.IsRedact)
			{
				return;
			}

			if (videoSection.IsChunkHighlight)
			{
				var localChunk = this.GetChunk(videoSection.VideoSectionId);
				if (localChunk != null)
				{
					UpdateFromVideoSection(videoSection, localChunk);

					this.Save(localChunk, false, true);
				}
			}
			else
			{

				if (this.sessions.ContainsKey(videoSection.SessionId))
				{
					if (this.isInitialising)
					{
						// Don't save if the service is setting up data
						return;
					}

					if (!this.videoSections.ContainsKey(videoSection.SessionId))
					{
						// The first section for a session with no list yet starts a list with an
						// empty Actual and isChanged set, without marking the project changed.
						this.videoSections[videoSection.SessionId] = (new List<VideoSectionUIModel>(), new List<VideoSectionUIModel>() { videoSection }, true);
					}
					else
					{
						var session = this.GetSession(videoSection.SessionId);
						// Throws KeyNotFoundException if the session's project is not cached.
						var project = this.projects[session.ProjectId].Local;

						// A new section has no match in Actual; DeepCompare then returns false, so
						// the section counts as changed.
						VideoSectionUIModel actual = this.videoSections[videoSection.SessionId].Actual?.FirstOrDefault(v => v.VideoSectionId == videoSection.VideoSectionId);
						var sectionIsChanged = !ContentCachingService.DeepCompare(videoSection, actual);

						// Remove then Add leaves the instance in the list exactly once and moves
						// it to the end.
						this.videoSections[videoSection.SessionId].Local.Remove(videoSection);
						this.videoSections[videoSection.SessionId].Local.Add(videoSection);

						if (sectionIsChanged)
						{
							this.MarkProjectChanged(project);
							if (!this.videoSections[videoSection.SessionId].isChanged)
							{
								this.videoSections[videoSection.SessionId] = (this.videoSections[videoSection.SessionId].Actual, this.videoSections[videoSection.SessionId].Local, true);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The server copy becomes Actual, while Local keeps the user's fields but takes
		/// IsPublished, Uploaded and Created from the server; isChanged is kept. When the server
		/// returns a project, it must already be cached, because Merge clones the local copy and
		/// the indexer reads the entry.
		/// </summary>
		public async Task<Project> RefreshProjectFromServerState(Guid projectId)
		{
			var project = await this.api.GetProject(projectId);
			Project localProject = this.GetProject(projectId);
			if (project != null)
			{
				var merged = ContentCachingService.Merge(localProject, project);
				this.projects[projectId] = (project, merged, this.projects[projectId].isChanged);
			}

			return this.GetProject(projectId);
		}

		public async Task<Session> RefreshSessionFromServerState(Guid sessionId)
		{
			var session = await this.api.GetSession(sessionId);
			Session localSession = this.GetSession(sessionId);
			if (session != null)
			{
				// Goes through Save(Session), so a changed session under a published parent ends
				// up held locally rather than stored as the new Actual.
				await this.Save(ContentCachingService.Merge(localSession, session));
			}

			return this.GetSession(sessionId);
		}

		#endregion

		#region Content Crud

		/// <summary>
		/// Returns the cached Local instances themselves, unlike GetProject, which returns clones.
		/// </summary>
		public List<Project> GetProjects()
		{
			return this.projects.Values.Select(p => p.Local).Where(p => p != null).ToList();
		}

		public Project GetProject(Guid projectId)
		{
			// Returns a clone, so edits take effect only when passed to Save.
			return this.projects.ContainsKey(projectId) ? this.projects[projectId].Local.Clone() : null;
		}

		/// <summary>
		/// Removes the project, its sessions, their chunks and their section lists from the cache
		/// with no commit, then deletes the project on the server. The server call is made even
		/// when the project was not cached, but the success notice appears only when it was.
		/// </summary>
		public async Task DeleteProject(Guid projectId)
		{
			if (projectId == Guid.Empty)
			{
				return;
			}

			bool deleted = false;
			if (this.projects.ContainsKey(projectId))
			{
				deleted = true;
				this.projects.TryRemove(projectId, out _);
			}

			// Sessions are matched on Local, so sessions already deleted with DeleteSession (Local
			// null) stay in the cache.
			var sessionsToRemove = this.sessions.Where(s => s.Value.Local?.ProjectId == projectId).Select(s => s.Key).ToList();
			foreach (var session in sessionsToRemove)
			{
				this.sessions.Remove(session, out _);
				var chunksToRemove = this.localChunks.Where(c => c.Value.Local?.Chunk.SessionId == session).Select(s => s.Key).ToList();
				foreach (var chunk in chunksToRemove)
				{
					this.localChunks.Remove(chunk, out _);
				}

				if (this.videoSections.ContainsKey(session))
				{
					this.videoSections.Remove(session, out _);
				}
			}

			await this.api.DeleteProject(projectId);
			if (deleted)
			{
				this.notification.Notify("Video Bibliography deleted", NotificationType.Success, $"Video Bibliography deleted: ({projectId})");
			}
		}

		/// <summary>
		/// The checks run in this order, so a published project with no session that has chunks
		/// reports Empty, not a published state.
		/// </summary>
		public PublishStatusEnum GetProjectStatus(Project project)
		{
			if (project == null)
			{
				return PublishStatusEnum.None;
			}

			// GetSessions counts only sessions that still have at least one chunk.
			var sessions = this.GetSessions(project.ProjectId);
			if (!sessions.Any())
			{
				return PublishStatusEnum.Empty;
			}

			if (this.GetIsProjectPublishing(project.ProjectId))
			{
				return PublishStatusEnum.Publishing;
			}

			if (project.IsPublished)
			{
				// A published project whose sessions do not all have a stream URL yet reports
				// PublishedChanged.
				bool projectHasBeenProcessed = sessions.All(s => !string.IsNullOrWhiteSpace(s.PublishedStreamUrl));
				if (projectHasBeenProcessed)
				{
					bool changesRequirePublishing = sessions.Any(s => s.IsChangedSinceLastPublished);
					// Throws if the project is not in the cache.
					bool projectChangedSinceViewed = this.projects[project.ProjectId].isChanged;
					return changesRequirePublishing || projectChangedSinceViewed
						? PublishStatusEnum.PublishedChanged
						: PublishStatusEnum.PublishedUnchanged;
				}
				else
				{
					return PublishStatusEnum.PublishedChanged;
				}
			}
			else
			{
				return PublishStatusEnum.Unpublished;
			}
		}

		public bool GetIsProjectPublishing(Guid project)
		{
			return this.publishingProjects.Any(p => p.Key == project);
		}


		public List<Session> GetSessions(Guid projectId)
		{
			if (projectId == Guid.Empty)
			{
				return new List<Session>();
			}

			// Returns cached Local references ordered by Index, leaving out sessions deleted
			// locally and sessions with no chunks.
			return this.sessions.Values.Where(s => s.Local != null && s.Local.ProjectId == projectId && this.GetChunks(s.Local.SessionId).Any()).Select(s => s.Local).Where(s => s != null).OrderBy(s => s.Index).ToList();
		}

		public Session GetSession(Guid sessionId)
		{
			if (sessionId == Guid.Empty)
			{
				return null;
			}
			return this.sessions.ContainsKey(sessionId) ? this.sessions[sessionId].Local?.Clone() : null;
		}

		/// <summary>
		/// Deletes only locally: the session, its chunks and its section list get a null Local with
		/// isChanged set, and Actual is kept. CommitAll can then delete the session on the server,
		/// and SaveChanges can record it under Deleted. The parent project is flagged changed
		/// directly, without an event.
		/// </summary>
		public void DeleteSession(Guid sessionId)
		{
			if (sessionId == Guid.Empty || !this.sessions.ContainsKey(sessionId))
			{
				return;
			}

			var (existing, _, _) = this.sessions[sessionId];
			// Falls back to Local's project id when there is no Actual.
			var projectId = existing?.ProjectId ?? this.sessions[sessionId].Local?.ProjectId ?? Guid.Empty;

			this.sessions[sessionId] = (existing, null, true);

			// Matches on Local's session id, or on Actual's when Local is already null, so chunks
			// deleted earlier stay deleted.
			var chunksToDelte = this.localChunks.Where(c => (c.Value.Local?.Chunk.SessionId ?? c.Value.Actual?.Chunk.SessionId) == sessionId).Select(s => s.Key).ToList();

			foreach (var chunk in chunksToDelte)
			{
				this.localChunks[chunk] = (this.localChunks[chunk].Actual, null, true);
			}

			if (this.videoSections.ContainsKey(sessionId))
			{
				this.videoSections[sessionId] = (this.videoSections[sessionId].Actual, null, true);
			}

			if (this.projects.ContainsKey(projectId))
			{
				if (this.projects[projectId].Local != null && !this.isInitialising)
				{
					// Stamps the cached Local directly, without raising ProjectUpdatedEvent as
					// MarkProjectChanged does.
					this.projects[projectId].Local.LastModified = DateTime.UtcNow;
				}

				if (!this.projects[projectId].isChanged)
				{
					this.projects[projectId] = (this.projects[projectId].Actual, this.projects[projectId].Local, true);
				}
			}
		}

		/// <summary>
		/// Merges the server's publishing fields into the cached session through Save, then clears
		/// LocalFileExists on every chunk. GetChunks returns cached instances, so those flags
		/// change in the cache itself.
		/// </summary>
		public async Task ContentUpdated(Guid sessionId)
		{
			var currentLocal = this.GetSession(sessionId);
			var actual = await this.api.GetSession(sessionId);
			await this.Save(ContentCachingService.Merge(currentLocal, actual));

			foreach (var chunk in this.GetChunks(sessionId))
			{
				chunk.LocalFileExists = false;
			}
		}

		/// <summary>
		/// Deletes each chunk's file, ignoring delete errors, and downloads the chunks one after
		/// another. ReplacingFilesEvent is published with true before the loop and false after it.
		/// ProjectUpdatedEvent is then raised with the same project as both its old and new value.
		/// </summary>
		public async Task RedownloadChunks(Guid sessionId)
		{
			this.events.GetEvent<ReplacingFilesEvent>().Publish(true);
			foreach (var chunk in this.GetChunks(sessionId))
			{
				if (File.Exists(chunk.LocalFilePath))
				{
					try
					{
						File.Delete(chunk.LocalFilePath);
					}
					catch
					{
						// ignored
					}
				}
				chunk.LocalFileExists = false;
				// Must be cleared, because DownloadChunkFile does nothing while LocalFileRequested
				// is true.
				chunk.LocalFileRequested = false;

				await this.DownloadChunkFile(chunk);
			}
			this.events.GetEvent<ReplacingFilesEvent>().Publish(false);

			var proj = this.GetProject(this.GetSession(sessionId).ProjectId);
			this.events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Redownload, proj, proj));
		}

		#endregion

		#region Chunk CRUD

		public List<LocalChunk> GetChunks(Guid sessionId)
		{
			if (sessionId == Guid.Empty)
			{
				return new List<LocalChunk>();
			}

			// Returns cached Local references ordered by SegmentIndex; chunks deleted locally
			// (null Local) are left out.
			return this.localChunks.Values.Where(c => c.Local?.Chunk?.SessionId == sessionId).Select(c => c.Local).OrderBy(c => c.Chunk.SegmentIndex).ToList();
		}

		public LocalChunk GetChunk(Guid chunkId)
		{
			// Returns the cached instance itself, or null for an unknown or deleted chunk.
			return this.localChunks.ContainsKey(chunkId) ? this.localChunks[chunkId].Local : null;
		}

		#endregion

		#region Video Sections

		/// <summary>
		/// The first call for a session fetches its sections from the server under the shared lock.
		/// A null or empty result still stores empty lists, so the server is not asked again. Local
		/// is built from clones so that edits never alter Actual. The caller gets a new list
		/// holding the same Local section instances.
		/// </summary>
		public async Task<List<VideoSectionUIModel>> GetVideoSections(Guid sessionId)
		{
			await ContentCachingService.videoSectionsLocker.LockAsync(
				async () =>
				{
					// Only try to pull video sections from the server if we haven't already attempted it
					if (!this.videoSections.ContainsKey(sessionId))
					{
						List<MainDBEntities.Models.VideoSection> videoSections = await this.api.GetHighlightSections(sessionId);
						if (videoSections?.Any() == true)
						{
							var videoSectionUIModels = videoSections.Select(v => new VideoSectionUIModel(v)).ToList();
							this.videoSections.TryAdd(sessionId, (videoSectionUIModels, videoSectionUIModels.Select(v => v.Clone()).ToList(), false));
						}
						else
						{
							this.videoSections.TryAdd(sessionId, (new List<VideoSectionUIModel>(), new List<VideoSectionUIModel>(), false));
						}
					}
				});
			if (this.videoSections.ContainsKey(sessionId))
			{
				return new List<VideoSectionUIModel>(this.videoSections[sessionId].Local);
			}

			return new List<VideoSectionUIModel>();
		}

		/// <summary>
		/// Empties Local and flags the list changed while keeping Actual, so CommitAll sends an
		/// empty set; the project is not marked changed here.
		/// </summary>
		public void ClearVideoSections(Guid sessionId)
		{
			if (this.videoSections.ContainsKey(sessionId))
			{
				this.videoSections[sessionId] = (this.videoSections[sessionId].Actual, new List<VideoSectionUIModel>(), true);
			}
		}
		#endregion

		#region Chunk File Management

		/// <summary>
		/// Builds LocalSaveDirectory\{projectId}\{sessionId}\{chunkId}.mp4, for example
		/// SavedContent\P\S\C.mp4. The chunk's session and that session's project must be cached,
		/// or the lookups return null and this throws.
		/// </summary>
		public string GetChunkLocalPath(Chunk chunk)
		{
			Session session = this.GetSession(chunk.SessionId);
			Project project = this.GetProject(session.ProjectId);
			return Path.Combine(ContentCachingService.LocalSaveDirectory, $"{project.ProjectId}", $"{session.SessionId}", $"{chunk.ChunkId}.mp4");
		}

		/// <summary>
		/// Works on the cached Local instance when there is one, so every holder of that instance
		/// sees the flags. LocalFileRequested guards against duplicate downloads: it is set before
		/// the await, so a second call returns at once without waiting. An
		/// InvalidOperationException clears it so a later call can retry, and the results are
		/// copied back to the instance passed in.
		/// </summary>
		public async Task DownloadChunkFile(LocalChunk chunk)
		{
			LocalChunk storedChunk;
			if (this.localChunks.ContainsKey(chunk.Chunk.ChunkId))
			{
				storedChunk = this.localChunks[chunk.Chunk.ChunkId].Local;
			}
			else
			{
				storedChunk = chunk;
			}

			// A chunk cached with a null Local (deleted) gives null here, and the comparison with
			// false skips the download.
			if (storedChunk?.LocalFileRequested == false)
			{
				storedChunk.LocalFileRequested = true;
				if (string.IsNullOrWhiteSpace(storedChunk.LocalFilePath))
				{
					storedChunk.LocalFilePath = this.GetChunkLocalPath(storedChunk.Chunk);
				}

				try
				{
					await this.api.DownloadChunkVideo(storedChunk);
				}
				catch (InvalidOperationException)
				{
					storedChunk.LocalFileRequested = false;
				}

				chunk.LocalFilePath = storedChunk.LocalFilePath;
				chunk.LocalFileExists = storedChunk.LocalFileExists;
				chunk.LocalFileRequested = storedChunk.LocalFileRequested;
			}
		}

		/// <summary>
		/// Downloads the file if needed, measures it, and stores the length on the chunk and on the
		/// server. A zero length produces a notice and a null result, which GetContentForUser
		/// treats as unrecoverable.
		/// </summary>
		public async Task<LocalChunk> RefreshChunkDuration(LocalChunk chunk)
		{
			if (!chunk.LocalFileExists)
			{
				await this.DownloadChunkFile(chunk);
			}
			var duration = await VideoUtils.GetVideoDuration(chunk.LocalFilePath);

			if (duration == TimeSpan.Zero)
			{
				this.notification.Notify("Corrupted segment downloaded", NotificationType.Failure, $"A segment was fetched from the server with zero duration, it may be corrupted. Name:{chunk.Chunk.Title} Id:{chunk.Chunk.ChunkId}");
				return null;
			}

			// The cast drops fractions: a length of 12.5 s stores 12500, and 1.0004 s stores 1000.
			chunk.Chunk.Duration = (int)duration.TotalMilliseconds;
			await this.api.Update(chunk.Chunk);

			return chunk;
		}

		#endregion

		#region Publishing

		/// <summary>
		/// Queues the session, starts the status loop if none is running, then asks the server to
		/// prepublish. The loop sets isCheckingSessionStatus before its first await, so the flag is
		/// already true when this method goes on.
		/// </summary>
		public void FinaliseSession(Guid sessionId)
		{
			this.prepublishingSessions.Add(sessionId);
			if (!this.isCheckingSessionStatus)
			{
				this.CheckSessionPublishStatus().ContinueWith((ex) => this.logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
			}
			this.api.Prepublish(sessionId);
		}

		/// <summary>
		/// Each pass checks one queued session and then waits 20 seconds. With three sessions
		/// queued, one full round of checks takes about a minute. The flag is cleared only when a
		/// pass finds the bag empty, which ends the loop.
		/// </summary>
		private async Task CheckSessionPublishStatus()
		{
			this.isCheckingSessionStatus = true;

			while (this.isCheckingSessionStatus)
			{
				if (this.prepublishingSessions.IsEmpty)
				{
					this.isCheckingSessionStatus = false;
					return;
				}

				// TryTake removes the item in no set order. Sessions that are not ready yet are
				// put back, and the loop checks one session every 20 seconds until the bag is
				// empty. A session that the server can't give is dropped, so the loop goes on.
				this.prepublishingSessions.TryTake(out Guid sessionId);

				Session session = null;
				try
				{
					session = await this.api.GetSession(sessionId);
				}
				catch (InvalidOperationException ex)
				{
					this.logger.Error(ex, ex.Message);
				}
				// A session that now has a stream URL is not put back, so it leaves the queue.
				if (session != null && string.IsNullOrWhiteSpace(session.PublishedStreamUrl))
				{
					this.prepublishingSessions.Add(sessionId);
				}

				await Task.Delay(20 * 1000);
			}
		}

		/// <summary>
		/// Takes the status before registering, so "Updating" wording and the final "Updated!"
		/// apply only to a project that was PublishedChanged. The project must be cached, since it
		/// is read through GetProject. Held edits are committed before the server publish, then the
		/// server is polled until it reports the project published.
		/// </summary>
		public async Task Publish(Guid projectId)
		{
			Project project = this.GetProject(projectId);
			this.logger.Information($"Start publishing the project {project.Title} (Id: {project.ProjectId})");

			PublishStatusEnum currentStatus = this.GetProjectStatus(project);
			string publishingWord = currentStatus == PublishStatusEnum.PublishedChanged
				? "Updating"
				: "Publishing";

			Notification publishingNotification = this.notification.Notify(
				$"{publishingWord} {project.Title}",
				NotificationType.Info,
				$"{publishingWord} the project {project.Title} (Id: {project.ProjectId})",
				null,
				true);

			this.publishingProjects.TryAdd(project.ProjectId, (project, publishingNotification, currentStatus == PublishStatusEnum.PublishedChanged));
			this.events.GetEvent<IsPublishingChangedEvent>().Publish(true);

			try
			{
				// wait for all the sessions to be finished being processed
				if (this.isCheckingSessionStatus)
				{
					// Polls every 10 seconds while any queued session belongs to this project, so
					// the commit waits for their stream processing.
					while (this.prepublishingSessions.Any(s => this.GetSession(s).ProjectId == project.ProjectId))
					{
						await Task.Delay(10 * 1000);
					}
				}

				// Committed before the publish call, so the server publishes the edited state.
				await this.CommitAll(projectId);
				try
				{
					await this.api.Publish(project);
				}
				catch (InvalidOperationException)
				{
					// A timeout here is not treated as a failure; the polling below decides the
					// outcome.
					this.logger.Debug("Publish took longer than the http timeout");
				}

				// Check back every 10 seconds to see if the project has published successfully
				while (true)
				{
					if (await this.CheckProjectPublished(project))
					{
						break;
					}
					await Task.Delay(10 * 1000);
				}
			}
			catch
			{
				// A failure before the project is published takes down its publishing state and
				// notice; the caller logs the failure.
				this.publishingProjects.Remove(project.ProjectId, out _);
				this.notification.RemoveNotification(publishingNotification);
				throw;
			}

			// Remove the project publishing status
			this.publishingProjects.Remove(project.ProjectId, out var removedProject);
			// Replaces every entry of the project with fresh server state and clears all isChanged
			// flags, so the status becomes PublishedUnchanged unless the server flags a session.
			await this.ResetAll(projectId);

			this.notification.RemoveNotification(removedProject.Notification);
			this.notification.Notify(removedProject.isPublishedChanged ? "Updated!" : "Published!", NotificationType.Success, $"Finished publishing the project {project.Title} (Id: {project.ProjectId}).");
		}

		private async Task<bool> CheckProjectPublished(Project project)
		{
			this.logger.Debug($"Checking to see if {project.Title}({project.ProjectId}) is published");
			// Each poll refreshes the cached Actual and merges IsPublished into Local.
			Project freshProject = await this.RefreshProjectFromServerState(project.ProjectId);
			return freshProject.IsPublished;
		}

		/// <summary>
		/// Update all the changes that the user has made to the project up to this point
		/// </summary>
		/// <param name="projectId"></param>
		/// <returns></returns>
		private async Task CommitAll(Guid projectId)
		{
			if (!this.projects.ContainsKey(projectId))
			{
				// Sanity check, this method shouldn't be called when the project that isn't stored on the client
				throw new InvalidOperationException("Attempted to commit changes on a project that does not exist");
			}

			(Project actual, Project local, bool changed) = this.projects[projectId];
			Project LocalProject = local;
			bool ProjectIsDifferent = changed;
			if (ProjectIsDifferent)
			{
				await this.api.Update(LocalProject);
			}

			// Removing sessions inside this loop is allowed because enumerating a
			// ConcurrentDictionary tolerates changes made during the enumeration.
			foreach (Guid sessionId in this.sessions.Where(s => s.Value.Actual?.ProjectId == projectId || s.Value.Local?.ProjectId == projectId).Select(s => s.Value.Actual?.SessionId ?? s.Value.Local?.SessionId))
			{
				(Session Actual, Session Local, bool Different) = this.sessions[sessionId];
				if (Different)
				{
					if (Local == null)
					{
						// Session has been deleted
						if (Actual != null)
						{
							await this.api.DeleteSession(sessionId);
						}
						this.sessions.Remove(sessionId, out _);
					}
					else
					{
						await this.api.Update(Local);
					}
				}

				// Chunks are found by session id, so this still runs for a session just removed
				// from the cache above.
				foreach (LocalChunk localChunk in this.GetChunks(sessionId))
				{
					(LocalChunk ActualChunk, LocalChunk LocalChunk, bool ChunkDifferent) = this.localChunks[localChunk.Chunk.ChunkId];
					if (ChunkDifferent)
					{
						if (LocalChunk == null)
						{
							// Chunk has been deleted
							continue;
						}

						await this.api.Update(LocalChunk.Chunk);
					}
				}

				if (this.videoSections.ContainsKey(sessionId) && this.videoSections[sessionId].isChanged)
				{
					if (this.videoSections[sessionId].Local == null)
					{
						// A null Local comes from DeleteSession; sending an empty list clears the
						// session's sections on the server.
						this.videoSections[sessionId] = (this.videoSections[sessionId].Actual, new List<VideoSectionUIModel>(), this.videoSections[sessionId].isChanged);
					}
					// Chunk-highlight sections are left out because their data lives in the chunk
					// titles sent above.
					await this.api.SetHighlightSections(sessionId, this.videoSections[sessionId].Local.Where(s => !s.IsChunkHighlight).Select(s => s.ToVideoSection()).ToList());
				}
			}
		}

		/// <summary>
		/// GetSessions yields only sessions with a Local and at least one chunk, so sessions
		/// deleted in CommitAll are not revisited. Each session kept is refetched along with its
		/// chunks and sections, replacing both copies and clearing isChanged.
		/// </summary>
		private async Task ResetAll(Guid projectId)
		{
			if (!this.projects.ContainsKey(projectId))
			{
				// Sanity check, this method shouldn't be called when the project that isn't stored on the client
				throw new InvalidOperationException("Attempted to reset changes on a project that does not exist");
			}

			Project serverProject = await this.api.GetProject(projectId);
			this.projects[projectId] = (serverProject, serverProject.Clone(), false);

			foreach (Session session in this.GetSessions(projectId))
			{
				(Session Actual, _, _) = this.sessions[session.SessionId];
				if (Actual == null)
				{
					// Session is new, an has been deleted before it was ever published.
					// No need to do anything because it doesn't exist on the server
					this.sessions.Remove(session.SessionId, out _);
					continue;
				}

				// Fetch the remote represenation of the session from the server
				Session serverSession = await this.api.GetSession(session.SessionId);
				this.sessions[session.SessionId] = (serverSession, serverSession.Clone(), false);

				foreach (LocalChunk chunk in this.GetChunks(session.SessionId))
				{
					Chunk serverChunk = await this.api.GetChunk(chunk.Chunk.ChunkId);
					// The session entry was replaced just above, so GetChunkLocalPath finds it.
					var newLocalChunk = new LocalChunk(serverChunk, this.GetChunkLocalPath(serverChunk));
					this.localChunks[chunk.Chunk.ChunkId] = (newLocalChunk, newLocalChunk.CloneSyncObject(), false);
				}

				var videoSections = (await this.api.GetHighlightSections(session.SessionId)).Select(v => new VideoSectionUIModel(v)).ToList();
				// Replaced without checking for unsent section edits, with Local cloned from the
				// server list.
				this.videoSections[session.SessionId] = (videoSections, videoSections.Select(v => v.Clone()).ToList(), false);
			}

		}

		#endregion

		#region Local Storage

		/// <summary>
		/// Overwrites CurrentChanges.json in the user's folder with every changed Local chunk,
		/// session and project. It also writes changed section lists by session id and the ids of
		/// locally deleted sessions that exist on the server. Deleted chunks are not written;
		/// reapplying a session delete on load removes them again.
		/// </summary>
		public void SaveChanges()
		{
			if (string.IsNullOrWhiteSpace(UserLocalChangesDirectory))
			{
				// User is either not logged in, or hasn't made any changes
				return;
			}

			Directory.CreateDirectory(UserLocalChangesDirectory);

			var chunks = this.localChunks.Where(c => c.Value.Local != null && c.Value.isChanged).Select(c => c.Value.Local).ToList();
			var sessions = this.sessions.Where(s => s.Value.Local != null && s.Value.isChanged).Select(s => s.Value.Local).ToList();
			var projects = this.projects.Where(p => p.Value.Local != null && p.Value.isChanged).Select(p => p.Value.Local).ToList();
			// Lists of deleted sessions (null Local) are skipped, and chunk highlights are dropped
			// because they are kept as chunk titles.
			var videoSectionUIModels = this.videoSections.Where(l => l.Value.Local != null && l.Value.isChanged).ToDictionary(l => l.Key, l => l.Value.Local.Where(v => !v.IsChunkHighlight).ToList());
			// Only sessions with a server copy are recorded, since a session never sent needs no
			// delete.
			var deleted = this.sessions.Where(s => s.Value.Local == null && s.Value.Actual != null && s.Value.isChanged).Select(s => s.Value.Actual.SessionId).ToList();
			var json = new JsonSerializer
			{
				NullValueHandling = NullValueHandling.Include,
			};
			var currentChangesFile = Path.Combine(UserLocalChangesDirectory, "CurrentChanges.json");
			// File.CreateText truncates any earlier file, and the using blocks flush and close it
			// before returning.
			using (var sw = File.CreateText(currentChangesFile))
			using (JsonWriter writer = new JsonTextWriter(sw))
			{
				json.Serialize(writer, new SavedChangesJsonObject(chunks, sessions, projects, videoSectionUIModels, deleted));
			}
		}

		/// <summary>
		/// Runs at the end of GetContentForUser, so saved edits are laid over fresh server state.
		/// Entries whose ids are no longer cached are dropped, and the first failure stops the rest
		/// and is only logged.
		/// </summary>
		private async Task LoadChanges()
		{
			try
			{
				if (UserLocalChangesDirectory != null)
				{
					var changesFilePath = Path.Combine(UserLocalChangesDirectory, "CurrentChanges.json");
					if (File.Exists(changesFilePath))
					{
						var json = File.ReadAllText(changesFilePath);
						var changes = JsonConvert.DeserializeObject<SavedChangesJsonObject>(json);

						foreach (LocalChunk chunk in changes.Chunks)
						{
							if (this.localChunks.ContainsKey(chunk.Chunk.ChunkId))
							{
								// File state is reset so the file is located and downloaded again
								// rather than trusting flags from the earlier run.
								chunk.LocalFileExists = false;
								chunk.LocalFilePath = null;
								chunk.LocalFileRequested = false;
								this.localChunks[chunk.Chunk.ChunkId] = (this.localChunks[chunk.Chunk.ChunkId].Actual, chunk, true);
								Project parentProject = this.GetProject(this.GetSession(chunk.Chunk.SessionId)?.ProjectId ?? Guid.Empty);
								this.MarkProjectChanged(parentProject);
							}
						}

						foreach (Session session in changes.Sessions)
						{
							if (this.sessions.ContainsKey(session.SessionId))
							{
								// A saved session that DeepCompare finds equal to the server copy
								// is not restored.
								if (ContentCachingService.DeepCompare(this.sessions[session.SessionId].Actual, session))
								{
									continue;
								}

								this.sessions[session.SessionId] = (this.sessions[session.SessionId].Actual, session, true);
								Project parentProject = this.GetProject(session.ProjectId);
								this.MarkProjectChanged(parentProject);
							}
						}

						foreach (Project project in changes.Projects)
						{
							if (this.projects.ContainsKey(project.ProjectId))
							{
								Project serverProject = this.projects[project.ProjectId].Actual;
								// A project is restored if its fields or its LastModified differ
								// from the server copy; it is flagged directly, without
								// MarkProjectChanged.
								if (!ContentCachingService.DeepCompare(serverProject, project) || project.LastModified != serverProject.LastModified)
								{
									this.projects[project.ProjectId] = (this.projects[project.ProjectId].Actual, project, true);
								}
							}
						}

						foreach (KeyValuePair<Guid, List<VideoSectionUIModel>> videoSectionList in changes.VideoSections)
						{
							if (!this.videoSections.ContainsKey(videoSectionList.Key))
							{
								// Fetches the server list first, which also creates the entry that
								// is overwritten on the next line.
								var server = await this.GetVideoSections(videoSectionList.Key);
								this.videoSections[videoSectionList.Key] = (server, videoSectionList.Value, true);
							}
							else
							{
								this.videoSections[videoSectionList.Key] = (this.videoSections[videoSectionList.Key].Actual, videoSectionList.Value, true);
							}
							Project parentProject = this.GetProject(this.GetSession(videoSectionList.Key)?.ProjectId ?? Guid.Empty);
							this.MarkProjectChanged(parentProject);
						}

						foreach (Guid deletedItem in changes.Deleted)
						{
							if (this.sessions.ContainsKey(deletedItem))
							{
								// While initialising, DeleteSession flags the project without
								// stamping LastModified.
								this.DeleteSession(deletedItem);
								Project parentProject = this.GetProject(this.GetSession(deletedItem)?.ProjectId ?? Guid.Empty);
								this.MarkProjectChanged(parentProject);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				this.logger.Error(e, "Failed to load user changes from previous session");
			}
		}

		#endregion
		#region Deep Compare

		/// <summary>
		/// Two nulls compare equal and one null unequal. Only Title and Description are compared,
		/// so a change to IsPublished alone counts as equal.
		/// </summary>
		public static bool DeepCompare(Project first, Project second)
		{
			if (first == null && second == null)
			{
				return true;
			}

			return first == null || second == null ? false : first.Title == second.Title && first.Description == second.Description;
		}

		/// <summary>
		/// IsChangedSinceLastPublished is compared too, so a server-side change to that flag counts
		/// as a difference.
		/// </summary>
		public static bool DeepCompare(Session first, Session second)
		{
			if (first == null && second == null)
			{
				return true;
			}

			return first == null || second == null
				? false
				: first.Title == second.Title
					&& first.IsChangedSinceLastPublished == second.IsChangedSinceLastPublished
					&& first.IsExternalUpload == second.IsExternalUpload
					&& first.UserClaimsCopyright == second.UserClaimsCopyright
					&& first.IsAudioOnly == second.IsAudioOnly;
		}

		/// <summary>
		/// Only Chunk.Title is compared, so a change in duration alone counts as equal.
		/// </summary>
		public static bool DeepCompare(LocalChunk first, LocalChunk second)
		{
			if (first == null && second == null)
			{
				return true;
			}

			return first == null || second == null ? false : first.Chunk.Title == second.Chunk.Title;
		}

		/// <summary>
		/// Title, StartTime and EndTime are compared; other section fields are ignored.
		/// </summary>
		public static bool DeepCompare(VideoSectionUIModel first, VideoSectionUIModel second)
		{
			if(first == null && second == null)
			{
				return true;
			}

			return first == null || second == null
				? false
				: first.Title == second.Title && first.StartTime == second.StartTime && first.EndTime == second.EndTime;
		}

		#endregion

		#region utils

		/// <summary>
		/// Keeps the user's fields and takes the publishing state and timestamps from the server.
		/// local must not be null.
		/// </summary>
		private static Project Merge(Project local, Project server)
		{
			Project merged = local.Clone();
			merged.IsPublished = server.IsPublished;
			merged.Uploaded = server.Uploaded;
			merged.Created = server.Created;
			return merged;
		}

		/// <summary>
		/// Takes IsChangedSinceLastPublished, Uploaded, Created and Poster from the server and
		/// keeps the user's other fields.
		/// </summary>
		private static Session Merge(Session local, Session server)
		{
			Session merged = local.Clone();
			merged.IsChangedSinceLastPublished = server.IsChangedSinceLastPublished;
			merged.Uploaded = server.Uploaded;
			merged.Created = server.Created;
			merged.Poster = server.Poster;
			return merged;
		}

		/// <summary>
		/// Only the title is carried over; it is also the only field chunk DeepCompare checks, so a
		/// highlight's title edit is what Save(LocalChunk) detects.
		/// </summary>
		private static void UpdateFromVideoSection(VideoSectionUIModel videoSection, LocalChunk localChunk)
		{
			localChunk.Chunk.Title = videoSection.Title;
		}

		public string GetLocalSaveDirectory()
		{
			return ContentCachingService.LocalSaveDirectory;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Stamps LastModified on the instance passed in, stores a clone as Local with isChanged
		/// set, and raises ProjectUpdatedEvent with that project as both its old and new value. The
		/// project must be cached, or the indexer throws. A null project is ignored.
		/// </summary>
		private void MarkProjectChanged(Project project)
		{
			if (project == null)
			{
				return;
			}
			if (!this.isInitialising)
			{
				project.LastModified = DateTime.UtcNow;
				(Project Actual, Project Local, bool isChanged) = this.projects[project.ProjectId];
				// A clone is stored so the instance sent with the event is not the cache's own
				// copy.
				this.projects[project.ProjectId] = (Actual, project.Clone(), true);
				this.events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Changed, project, project));
			}
			else
			{
				// Changes restored by LoadChanges keep their saved LastModified and raise no event.
				this.projects[project.ProjectId] = (this.projects[project.ProjectId].Actual, this.projects[project.ProjectId].Local, true);
			}
		}

		/// <summary>
		/// The only work on disposal is writing unsaved changes to disk.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.SaveChanges();
			}
		}

		#endregion

	}
}
