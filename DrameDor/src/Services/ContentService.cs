/*
 * Coordinates a desktop client's content (projects, sessions, recorded chunks, session posters,
 * highlight sections, the user's video bio and merchandise video, and the current user) by
 * combining a local caching service with a remote file API. Most reads pass straight to the cache.
 * Writes save to the cache and then publish ProjectUpdatedEvent so that listeners can refresh. The
 * class also keeps its own in-memory state: poster paths per session, one UI wrapper per project,
 * a saved and a pending copy of each video, and the current user. ClearAll resets all of that
 * state and empties the local save directory. The pending videos follow an add-then-confirm order,
 * and DownloadLogo expects GetUser to have run first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MainDBEntities.Models;
using static DrameDor.Services.NetworkBufferService;
using This.Events;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace DrameDor.Services
{
    public class ContentService : IContentService
    {
        private readonly IApiFileService api;
        private readonly IConfigService config;
        private readonly IContentCachingService cache;
        private readonly IEventAggregator events;
        private readonly INotificationService notification;
        private readonly Serilog.ILogger logger;
        private readonly ISynchronisationService sync;
        private readonly IDispatcherWrapper dispatcher;
        /// <summary>
        /// The uploaded video bio, fetched lazily by GetVideoBio and stored at VideoBio.mp4. The
        /// next field is the pending replacement set by AddNewVideoBio, which ConfirmNewVideoBio
        /// promotes into this one.
        /// </summary>
        private LocalChunk savedVideoBio;
        private LocalChunk newVideoBio;
        /// <summary>
        /// The same saved/pending pair for the merchandise video, stored at Merchandise.mp4 and
        /// TempMerchandise.mp4.
        /// </summary>
        private LocalChunk savedMerchVideo;
        private LocalChunk newMerchVideo;
        /// <summary>
        /// Null until GetUser or UpdateUser runs. GetUser replaces it whenever its id differs from
        /// the synchronisation service's current user id.
        /// </summary>
        private UserUIWrapper currentUser;
        /// <summary>
        /// Maps a session id to a local PNG path that holds that session's poster. Only successful
        /// downloads or uploads are stored here, never the bundled fallback image.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> localSessionPosters;
        /// <summary>
        /// Holds one wrapper per project. RefreshProjectWrapper replaces an entry rather than
        /// mutating it, so holders of an old wrapper keep seeing the old project object.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ProjectUIWrapper> projectUIWrappers;
        /// <summary>
        /// Drives the loop that renews Redact's progress notification. All Redact calls share this
        /// one source. It is replaced after every cancel because a cancelled source stays
        /// cancelled.
        /// </summary>
        private CancellationTokenSource redactionNotifyCancelsource = new CancellationTokenSource();

        public ContentService(IApiFileService apiFileService, IConfigService configService,
            IContentCachingService contentCachingService, IEventAggregator eventAggregator,
            INotificationService notification, ISynchronisationService synchronisationService, 
            IDispatcherWrapper dispatcher, Serilog.ILogger logger)
        {
            api = apiFileService;
            config = configService;
            this.cache = contentCachingService;
            events = eventAggregator;
            this.notification = notification;
            this.logger = logger;
            sync = synchronisationService;
            this.dispatcher = dispatcher;
            localSessionPosters = new ConcurrentDictionary<Guid, string>();
            projectUIWrappers = new ConcurrentDictionary<Guid, ProjectUIWrapper>();
        }

        /// <summary>
        /// The user is awaited before the content. If GetUser throws, the cache's content load
        /// never starts.
        /// </summary>
        public async Task InitContent()
        {
            await GetUser();
            await cache.GetContentForUser();
        }

        /// <summary>
        /// Resets every piece of per-user state held here and in the cache, then deletes the files
        /// under the local save directory.
        /// </summary>
        public async Task ClearAll()
        {
            cache.ClearAll();
            localSessionPosters.Clear();
            projectUIWrappers.Clear();
            savedVideoBio = null;
            newVideoBio = null;
            savedMerchVideo = null;
            newMerchVideo = null;
            currentUser = null;
            await SharedFunctions.FileUtils.ClearDirectory(new DirectoryInfo(GetLocalSaveDirectory()), null);
        }

        public bool GetIsPublishing()
        {
            return cache.GetIsPublishing();
        }

        public string GetLocalSaveDirectory()
        {
            return cache.GetLocalSaveDirectory();
        }

        public string GetLogoPath()
        {
            // A fixed file name inside the save directory, so each DownloadLogo call overwrites
            // the previous logo.
            return Path.Combine(GetLocalSaveDirectory(), "Logo.png");
        }

        public string GetTShirtPath()
        {
            return Path.Combine(GetLocalSaveDirectory(), "Shirt.png");
        }

        public Task<string> GetEmbedHtml(Guid projectId, Priority priority)
        {
            return api.GetEmbedHtml(projectId, priority);
        }

        #region Chunk API

        /// <summary>
        /// The chunk's session and its project must already be in the cache, or this throws before
        /// anything is copied or saved. Passing triggerEvent false saves without publishing, so a
        /// caller adding many chunks can publish once at the end.
        /// </summary>
        public void AddChunk(LocalChunk chunk, bool triggerEvent = true)
        {
            if (chunk == null)
            {
                throw new ArgumentNullException(nameof(chunk));
            }

            Session session = GetSession(chunk.Chunk.SessionId);
            if (session == null)
            {
                throw new InvalidOperationException("Session not found for new chunk");
            }

            Project project = GetProject(session.ProjectId);
            if (project == null)
            {
                throw new InvalidOperationException("Project not found for new chunk");
            }

            // The cache decides where the chunk file lives. The source file is copied only if
            // nothing exists there yet, so an existing file at that path is kept as it is.
            string savePath = cache.GetChunkLocalPath(chunk.Chunk);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                if (!File.Exists(savePath))
                {
                    File.Copy(chunk.LocalFilePath, savePath);
                }
            }
            catch (Exception ex)
            {
                // A failed copy is only logged. The steps below still run, so the chunk is saved
                // pointing at savePath even when no file was written there.
                logger.Error(ex, "Error copying chunk video file");
            }

            // From here on the chunk refers to the cached copy, not to the file the caller
            // supplied.
            chunk.LocalFilePath = savePath;
            cache.Save(project);
            cache.Save(chunk, false, true);
            if (triggerEvent)
            {
                // The project is passed as both the new and the old value, which marks the event
                // as a change to an existing project.
                events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this,
                    UpdateType.Changed, project, project));
            }
        }

        public List<LocalChunk> GetChunks(Guid sessionId)
        {
            return cache.GetChunks(sessionId);
        }

        public LocalChunk GetChunk(Guid chunkId)
        {
            return cache.GetChunk(chunkId);
        }

        public void Save(LocalChunk chunk)
        {
            cache.Save(chunk, false, true);
        }

        public async Task DownloadChunkFile(LocalChunk chunk)
        {
            await cache.DownloadChunkFile(chunk);
        }

        public async Task RefreshChunkDuration(LocalChunk chunk)
        {
            await cache.RefreshChunkDuration(chunk);
        }

        /// <summary>
        /// Walks every project, then its sessions, then their chunks. string.Contains compares
        /// ordinally and case-sensitively, so "intro" does not match "Intro", and an empty fragment
        /// matches every chunk.
        /// </summary>
        public List<Chunk> SearchChunks(string titleFragment)
        {
            List<Chunk> matches = new List<Chunk>();
            List<Project> projects = GetProjects();
            foreach (Project project in projects)
            {
                List<Session> sessions = GetSessions(project.ProjectId);
                foreach (Session session in sessions)
                {
                    List<LocalChunk> chunks = GetChunks(session.SessionId);
                    foreach (LocalChunk chunk in chunks)
                    {
                        if (chunk.Chunk.Title.Contains(titleFragment))
                        {
                            matches.Add(chunk.Chunk);
                        }
                    }
                }
            }

            return matches;
        }

        #endregion

        #region Session API

        /// <summary>
        /// Builds a session under the project, creating the project if the cache does not have it.
        /// With save false the session is returned without being stored.
        /// </summary>
        public async Task<Session> NewSession(Guid projectId, Guid? sessionId = null, bool save = true)
        {
            Session newSession = new Session()
            {
                Title = "TestSession",
                SessionId = sessionId ?? Guid.NewGuid(),
                ProjectId = projectId,
                Created = DateTime.UtcNow,
                LastModified = DateTime.UtcNow,
                UserClaimsCopyright = true
            };
            // Takes the creation time in Unix seconds, so later sessions get larger indexes. Two
            // sessions created in the same second get the same value.
            newSession.Index = (int)DateTimeOffset.Now.ToUnixTimeSeconds();
            var project = GetProject(projectId);
            if (project == null)
            {
                // The Guid converts implicitly to Guid?, so this calls the three-parameter
                // overload. It creates the project under the same id with the default title and
                // publishes a Created event.
                NewProject(projectId);
            }

            if (save)
            {
                await cache.Save(newSession);
            }

            return newSession;
        }

        public Session GetSession(Guid sessionId)
        {
            return cache.GetSession(sessionId);
        }

        public List<Session> GetSessions(Guid projectId)
        {
            return cache.GetSessions(projectId);
        }

        /// <summary>
        /// Returns null for an unknown session. Otherwise the wrapper gets two tasks it can await
        /// later: the poster path and the highlight count.
        /// </summary>
        public SessionUIWrapper GetLocalSessionUIWrapper(Guid sessionId, Priority priority = Priority.Normal)
        {
            Session session = cache.GetSession(sessionId);
            if (session != null)
            {
                // For external uploads the count comes from the section list, through an async
                // lambda that is invoked immediately. For recorded sessions it is the number of
                // chunks flagged as highlights, wrapped in an already completed task.
                var sw = new SessionUIWrapper(session,
                    GetSessionPosterLocation(sessionId, priority),
                    session.IsExternalUpload 
                        ? ((Func<Task<int>>)(async () =>
                          {
                              return (await this.GetHighlightSections(session.SessionId)).Count;
                          }))()
                        : Task.FromResult(GetChunks(sessionId).Count(c => c.Chunk.IsHighlight)));
                return sw;
            }

            return null;
        }

        public async Task Save(Session session)
        {
            await cache.Save(session);
        }

        public void DeleteSession(Guid sessionId)
        {
            cache.DeleteSession(sessionId);
            notification.Notify("Event deleted", NotificationType.Success,
                $"Event deleted: ({sessionId})");
        }

        /// <summary>
        /// The first successful lookup is memoised, and later calls return that path without
        /// touching the API. An unknown session yields null.
        /// </summary>
        public async Task<string> GetSessionPosterLocation(Guid sessionId, Priority priority, CancellationToken cancellation = default)
        {
            if (localSessionPosters.ContainsKey(sessionId))
            {
                return localSessionPosters[sessionId];
            }

            Session session = GetSession(sessionId);
            if (session == null)
            {
                return null;
            }

            // The path mirrors the folder layout used by SetSessionPoster: save directory, then
            // project id, then session id, then "<sessionId>.png".
            string path = $"{Path.Combine(GetLocalSaveDirectory(), $"{session.ProjectId}", $"{session.SessionId}", $"{session.SessionId}.png")}";
            if (await api.GetPoster(path, sessionId, priority, cancellation: cancellation))
            {
                localSessionPosters[sessionId] = path;
                return localSessionPosters[sessionId];
            }

            // This path is not memoised, so the next call tries the download again.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
                "Images/projectView/fakeScreen1@4x.png");
        }

        /// <summary>
        /// Loads the file through CreateNonLockingBitmap, then follows the same path as the
        /// BitmapSource overload.
        /// </summary>
        public async Task SetSessionPoster(string imagePath, Guid sessionId)
        {
            await SetSessionPoster(ImageUtils.CreateNonLockingBitmap(imagePath), sessionId);
        }

        /// <summary>
        /// sessionId must refer to a cached session whose project is also cached. Both LastModified
        /// values are set before any rendering happens.
        /// </summary>
        public async Task SetSessionPoster(BitmapSource image, Guid sessionId)
        {
            Session session = GetSession(sessionId);
            string path = Path.Combine(GetLocalSaveDirectory(), $"{session.ProjectId}",
                $"{session.SessionId}", $"{session.SessionId}.png");
            session.LastModified = DateTime.UtcNow;
            GetProject(session.ProjectId).LastModified = session.LastModified;
            try
            {
                DrawingGroup drawingGroup = new DrawingGroup();
                RenderOptions.SetBitmapScalingMode(drawingGroup, BitmapScalingMode.HighQuality);
                // Draws the source into a fixed 256×144 rectangle, which stretches it to that size
                // whatever its own shape. A 1920×1080 frame scales evenly by 2/15 on both axes,
                // while a 4:3 image ends up distorted.
                drawingGroup.Children.Add(new ImageDrawing(image, new Rect(0, 0, 256, 144)));

                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawDrawing(drawingGroup);
                }

                // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
                // 256×144 pixels.
                RenderTargetBitmap resizedImage = new RenderTargetBitmap(
                    256, 144, 96, 96, PixelFormats.Default);
                resizedImage.Render(drawingVisual);

                BitmapFrame resized = BitmapFrame.Create(resizedImage);

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = new FileStream(path, FileMode.Create))
                {
                    BitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(resized);
                    encoder.Save(stream);
                }

                // The poster is uploaded, then the session is refreshed from server state, and
                // only then is the path memoised. Only IOException is caught here, so any other
                // failure reaches the caller.
                await api.SetPoster(path, sessionId);
                await cache.RefreshSessionFromServerState(session.SessionId);
                localSessionPosters[sessionId] = path;
            }
            catch (IOException ex)
            {
                logger.Error(ex, "Failed to save session poster");
            }
        }

        /// <summary>
        /// Returns an empty list for an unknown session. External uploads take their sections from
        /// the cache. Recorded sessions derive one section per highlight chunk, with times
        /// accumulated from chunk durations in list order.
        /// </summary>
        public async Task<List<VideoSectionUIModel>> GetHighlightSections(Guid sessionId)
        {
            Session session = GetSession(sessionId);
            if (session == null)
            {
                return new List<VideoSectionUIModel>();
            }
            if (!session.IsExternalUpload)
            {
                List<LocalChunk> highlightChunks = GetChunks(sessionId);
                List<VideoSectionUIModel> result = new List<VideoSectionUIModel>();
                // Every chunk's duration advances the running offset, highlight or not. For
                // durations 3000 (highlight), 2000 and 4000 (highlight), the sections are 0–3000
                // and 5000–9000.
                int sumTime = 0;
                foreach (LocalChunk chunk in highlightChunks)
                {
                    if (chunk.Chunk.IsHighlight)
                    {
                        // Every chunk in the session must have a Duration, because .Value on a
                        // null one throws InvalidOperationException.
                        result.Add(new VideoSectionUIModel(chunk.Chunk.ChunkId, sumTime,
                            sumTime + chunk.Chunk.Duration.Value, sessionId, chunk.Chunk.Title, true, false));
                    }

                    sumTime += chunk.Chunk.Duration.Value;
                }

                return result;
            }
            else 
            {
                return await cache.GetVideoSections(sessionId);
            }
        }

        /// <summary>
        /// All stored sections of the session are cleared first. Entries that belong to another
        /// session are ignored, and an empty list leaves the session with no sections.
        /// </summary>
        public void SaveHighlightSections(Guid sessionId, List<VideoSectionUIModel> highlights)
        {
            cache.ClearVideoSections(sessionId);
            foreach (VideoSectionUIModel h in highlights.Where(h => h.SessionId == sessionId))
            {
                cache.Save(h);
            }
        }

        /// <summary>
        /// Sends an analytics event with different properties for external media and for recorded
        /// sessions. The session must exist.
        /// </summary>
        public async Task TrackSessionUploaded(Guid sessionId)
        {
            Session session = GetSession(sessionId);
            Dictionary<string, string> properties;
            if (session.IsExternalUpload)
            {
                properties = new Dictionary<string, string>
                {
                    ["EventName"] = "External Media Uploaded",
                    ["Duration"] = session.OriginalResearchDurationSeconds.ToString(CultureInfo.InvariantCulture),
                    ["Title"] = session.Title,
                    ["SessionId"] = session.SessionId.ToString(),
                    ["ProjectId"] = session.ProjectId.ToString()
                };
            }
            else
            {
                List<LocalChunk> chunks = GetChunks(sessionId);
                // Sum over int? skips null durations, and the result is divided by 1000 with
                // integer division. Durations 2500 and 1800 give 4300, which is reported as 4.
                int? playDuration = chunks.Sum(c => c.Chunk.Duration) / 1000;
                properties = new Dictionary<string, string>
                {
                    ["EventName"] = "Session Uploaded",
                    ["Research Duration"] = session.OriginalResearchDurationSeconds.ToString(CultureInfo.InvariantCulture),
                    ["Play Duration"] = playDuration?.ToString(CultureInfo.InvariantCulture),
                    ["Highlight Count"] = chunks.Where(c => c.Chunk.IsHighlight).Count().ToString(CultureInfo.InvariantCulture),
                    ["Title"] = session.Title,
                    ["SessionId"] = session.SessionId.ToString(),
                    ["ProjectId"] = session.ProjectId.ToString()
                };
            }
            await api.TrackEvent(properties);
        }

        /// <summary>
        /// Same ordinal, case-sensitive matching as SearchChunks, applied to session titles across
        /// all projects.
        /// </summary>
        public List<Session> SearchSessions(string titleFragment)
        {
            List<Session> matches = new List<Session>();
            List<Project> projects = GetProjects();
            foreach (Project project in projects)
            {
                List<Session> sessions = GetSessions(project.ProjectId);
                foreach (Session session in sessions)
                {
                    if (session.Title.Contains(titleFragment))
                    {
                        matches.Add(session);
                    }
                }
            }

            return matches;
        }

        public void FinaliseSession(Guid sessionId)
        {
            cache.FinaliseSession(sessionId);
        }

        #endregion

        #region Project API

        /// <summary>
        /// Passing null as the id makes the general overload generate a new Guid.
        /// </summary>
        public Project NewProject(string name)
        {
            return NewProject(null, name);
        }

        /// <summary>
        /// Saves the project, publishes a Created event with no previous value, shows a success
        /// notification, and sends an analytics event.
        /// </summary>
        public Project NewProject(Guid? guid = null, string name = null, string description = null)
        {
            Project newProject = new Project
            {
                ProjectId = guid ?? Guid.NewGuid(),
                IsPublished = false,
                PublishedId = null,
                Title = name ?? "Test Video Bibliography",
                Description = description,
                Created = DateTime.UtcNow,
                LastModified = DateTime.UtcNow,
                OwnerId = Guid.Empty
            };
            cache.Save(newProject);
            events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this,
                UpdateType.Created, newProject, null));
            notification.Notify("Created new Video Bibliography", NotificationType.Success, $"Create new project (Id: {newProject.ProjectId})");

            var properties = new Dictionary<string, string>
            {
                ["EventName"] = "Project Created",
                ["Project Id"] = newProject.ProjectId.ToString(),
                ["Project Name"] = newProject.Title
            };
            // The tracking task is not awaited. The continuation runs only if it faults and just
            // logs the exception, so a tracking failure never reaches the caller.
            api.TrackEvent(properties).ContinueWith((ex) => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);

            return newProject;
        }

        /// <summary>
        /// Reloads the project from the server through the cache. The UI wrapper is rebuilt, with a
        /// Changed event, only if one was already cached.
        /// </summary>
        public async Task<Project> RefreshProjectState(Guid projectId)
        {
            Project project = await cache.RefreshProjectFromServerState(projectId);
            if (projectUIWrappers.ContainsKey(project.ProjectId))
            {
                RefreshProjectWrapper(project, Priority.Normal, true);
            }
            return project;
        }

        public List<Project> GetProjects()
        {
            return cache.GetProjects();
        }

        public Project GetProject(Guid projectId)
        {
            return cache.GetProject(projectId);
        }

        /// <summary>
        /// A cached wrapper is reused. Otherwise one is built and cached without publishing an
        /// event, and an unknown project yields null with nothing cached.
        /// </summary>
        public ProjectUIWrapper GetProjectUIWrapper(Guid projectId, Priority priority = Priority.Normal)
        {
            if (projectUIWrappers.ContainsKey(projectId) && projectUIWrappers[projectId] != null)
            {
                return projectUIWrappers[projectId];
            }
            else
            {
                Project project = cache.GetProject(projectId);
                return RefreshProjectWrapper(project, priority, false);
            }
        }

        /// <summary>
        /// The deletion is awaited. The tracking event is sent fire-and-forget, with only faults
        /// logged.
        /// </summary>
        public async Task DeleteProject(Guid projectId)
        {
            await cache.DeleteProject(projectId);

            var properties = new Dictionary<string, string>
            {
                ["EventName"] = "Project Deleted",
                ["Project Id"] = projectId.ToString()
            };
            api.TrackEvent(properties).ContinueWith((ex) => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// After the cache publishes, the wrapper is rebuilt from the cache's current project,
        /// which publishes a Changed event. IsPublishingChangedEvent(false) is then sent to signal
        /// that publishing has ended.
        /// </summary>
        public async Task Publish(Project project)
        {
            await cache.Publish(project.ProjectId);
            // notify change
            RefreshProjectWrapper(cache.GetProject(project.ProjectId), Priority.Normal, true);
            events.GetEvent<IsPublishingChangedEvent>().Publish(false);
        }

        public void Save(Project project)
        {
            // Stamps the modification time before saving, unlike the chunk and session Save
            // overloads.
            project.LastModified = DateTime.UtcNow;
            cache.Save(project);
        }

        public PublishStatusEnum GetProjectStatus(Project project)
        {
            return cache.GetProjectStatus(project);
        }

        /// <summary>
        /// Nothing changes locally when the API reports failure. On success the state is refreshed
        /// and a Published event carries the refreshed project together with the wrapper's earlier
        /// project.
        /// </summary>
        public async Task Unpublish(ProjectUIWrapper project)
        {
            bool success = await api.Unpublish(project.Project.ProjectId);
            if (success)
            {
                await RefreshProjectState(project.Project.ProjectId);
                events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this,
                    UpdateType.Published, GetProject(project.Project.ProjectId), project.Project));
            }
        }

        /// <summary>
        /// Always builds a new wrapper and stores it in place of any existing one. The event's old
        /// value is the project of the replaced wrapper, or null if there was none.
        /// </summary>
        private ProjectUIWrapper RefreshProjectWrapper(Project project, Priority priority = Priority.Normal, bool publishEvent = true)
        {
            if (project != null)
            {
                ProjectUIWrapper updatedWrapper = new ProjectUIWrapper(project, this, events, config, dispatcher, priority);
                ProjectUIWrapper existingWrapper = null;
                if (projectUIWrappers.ContainsKey(project.ProjectId))
                {
                    existingWrapper = projectUIWrappers[project.ProjectId];
                }
                projectUIWrappers[project.ProjectId] = updatedWrapper;
                if (publishEvent)
                {
                    events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Changed,
                        project, existingWrapper?.Project));
                }
                return updatedWrapper;
            }

            return null;
        }

        /// <summary>
        /// Matches project titles ordinally and case-sensitively; an empty fragment returns every
        /// project.
        /// </summary>
        public List<Project> SearchProjects(string titleFragment)
        {
            List<Project> matches = new List<Project>();
            List<Project> projects = GetProjects();
            foreach (Project project in projects)
            {
                if (project.Title.Contains(titleFragment))
                {
                    matches.Add(project);
                }
            }

            return matches;
        }
        #endregion

        #region Feedback

        public async Task SendFeedback(string feedbackSubject, string feedbackText, Dictionary<string, string> files)
        {
            await api.SendFeedback(feedbackSubject, feedbackText, files);
        }

        #endregion

        #region Media endpoints

        /// <summary>
        /// Runs the whole redaction on the dispatcher. A waiting notification stays alive until the
        /// API call and every cache update finish. The success notice appears only if nothing
        /// inside the try threw.
        /// </summary>
        public async Task Redact(List<VideoSectionUIModel> redactions)
        {
            await dispatcher.InvokeAsync(async () =>
            {
                var progressNotification = notification.Notify("Redacting...", NotificationType.Wait,
                    "Redacting session: " + redactions.FirstOrDefault()?.SessionId, progressSpinner: true);
                // Renews the notification every 15 seconds until the shared token is cancelled.
                // This task is started and not awaited.
                Task.Run(async () =>
                {
                    while (!redactionNotifyCancelsource.Token.IsCancellationRequested)
                    {
                        notification.RenewNotification(progressNotification);
                        // Cancelling the token during the delay throws TaskCanceledException,
                        // which leaves the task Canceled rather than Faulted. The OnlyOnFaulted
                        // cleanup below therefore runs only if RenewNotification itself throws.
                        await Task.Delay(TimeSpan.FromSeconds(15), redactionNotifyCancelsource.Token);
                    }
                }, redactionNotifyCancelsource.Token).ContinueWith((ex) =>
                {
                    redactionNotifyCancelsource.Cancel();
                    redactionNotifyCancelsource = new CancellationTokenSource();
                    notification.RemoveNotification(progressNotification);
                }, TaskContinuationOptions.OnlyOnFaulted);
                try
                {
                await api.Redact(redactions);
                var modifiedSessionIds = new List<Guid>();
                // Each affected session is processed once, however many redactions it has. Its
                // content is marked as updated, its chunks are downloaded again, and its project
                // id is collected once.
                foreach (Guid sessionId in redactions.Select(r => r.SessionId).Distinct())
                {
                    await cache.ContentUpdated(sessionId);
                    await cache.RedownloadChunks(sessionId);
                    Guid projectId = cache.GetSession(sessionId).ProjectId;
                    if (!modifiedSessionIds.Contains(projectId))
                    {
                        modifiedSessionIds.Add(projectId);
                    }
                }

                // One Changed event per affected project, sent after all sessions have been
                // refreshed.
                foreach (Guid modifiedProjectId in modifiedSessionIds) 
                {
                    Project project = cache.GetProject(modifiedProjectId);
                    events.GetEvent<ProjectUpdatedEvent>().Publish(new ProjectUpdatedEventArgs(this, UpdateType.Changed, project, project));
                }
                }
                finally
                {
                    // Stops the renewal loop and installs a fresh source, so the next Redact call
                    // starts with an uncancelled token.
                    redactionNotifyCancelsource.Cancel();
                    redactionNotifyCancelsource = new CancellationTokenSource();
                    notification.RemoveNotification(progressNotification);
                }
                notification.Notify("Redact succeeded", NotificationType.Success);
            });
        }

        /// <summary>
        /// Order of preference: the saved bio when preferSaved is true and one is loaded, then any
        /// pending bio, then the saved bio. If none is loaded, it is fetched from the API. With
        /// both loaded, preferSaved false returns the pending one.
        /// </summary>
        public async Task<LocalChunk> GetVideoBio(bool preferSaved = false)
        {
            if (preferSaved && savedVideoBio != null)
            {
                return savedVideoBio;
            }

            if (newVideoBio != null)
            {
                return newVideoBio;
            }

            if (savedVideoBio == null)
            {
                Chunk chunk = await api.GetVideoBio();
                if (chunk == null)
                {
                    return null;
                }
                // Only the target path is set here; no file is downloaded in this method. The
                // returned null when the API has no bio leaves the field empty, so the next call
                // asks again.
                savedVideoBio = new LocalChunk(chunk, Path.Combine(GetLocalSaveDirectory(), "VideoBio.mp4"));
                savedVideoBio.IsVideoBio = true;
                cache.Save(savedVideoBio, true);
            }

            return savedVideoBio;
        }

        public async Task<LocalChunk> GetMerchandiseVideo(bool preferSaved = false)
        {
            if (preferSaved && savedMerchVideo != null)
            {
                return savedMerchVideo;
            }

            if (newMerchVideo != null)
            {
                return newMerchVideo;
            }

            if (savedMerchVideo == null)
            {
                Chunk chunk = await api.GetMerchandiseVideo();
                if (chunk == null)
                {
                    return null;
                }
                savedMerchVideo = new LocalChunk(chunk, Path.Combine(GetLocalSaveDirectory(), "Merchandise.mp4"));
                savedMerchVideo.IsVideoBio = false;
                cache.Save(savedMerchVideo, true);
            }

            return savedMerchVideo;
        }

        /// <summary>
        /// The source file must exist. It is copied over any earlier TempVideoBio.mp4, and the
        /// passed chunk itself is changed and kept as the pending bio until it is confirmed.
        /// </summary>
        public void AddNewVideoBio(LocalChunk chunk)
        {
            if (!File.Exists(chunk.LocalFilePath))
            {
                throw new InvalidOperationException($"Invalid file path for video bio file : {chunk.LocalFilePath}");
            }

            Directory.CreateDirectory(GetLocalSaveDirectory());

            var tempFilePath = Path.Combine(GetLocalSaveDirectory(), "TempVideoBio.mp4");
            File.Copy(chunk.LocalFilePath, tempFilePath, true);
            chunk.LocalFilePath = tempFilePath;
            chunk.IsVideoBio = true;
            newVideoBio = chunk;
        }

        public void AddNewMerchandiseVideo(LocalChunk chunk)
        {
            if (!File.Exists(chunk.LocalFilePath))
            {
                throw new InvalidOperationException($"Invalid file path for merchandise file : {chunk.LocalFilePath}");
            }

            Directory.CreateDirectory(GetLocalSaveDirectory());

            var tempFilePath = Path.Combine(GetLocalSaveDirectory(), "TempMerchandise.mp4");
            File.Copy(chunk.LocalFilePath, tempFilePath, true);
            chunk.LocalFilePath = tempFilePath;
            newMerchVideo = chunk;
        }

        /// <summary>
        /// Does nothing unless AddNewVideoBio ran first. Uploading comes before the local save and
        /// the file copy, so a failed upload leaves the pending bio in place.
        /// </summary>
        public async Task ConfirmNewVideoBio()
        {
            if (newVideoBio != null)
            {
                await api.AddVideoBio(newVideoBio);
                cache.Save(newVideoBio, false, true);
                // The temp file overwrites the saved file. The promoted chunk is then pointed at
                // the saved path rather than the temp one.
                File.Copy(Path.Combine(GetLocalSaveDirectory(), "TempVideoBio.mp4"),
                    Path.Combine(GetLocalSaveDirectory(), "VideoBio.mp4"), true);
                savedVideoBio = newVideoBio;
                savedVideoBio.LocalFilePath = Path.Combine(GetLocalSaveDirectory(), "VideoBio.mp4");
                newVideoBio = null;
            }
        }

        /// <summary>
        /// Follows the same upload, save, copy and promote order as ConfirmNewVideoBio, using the
        /// merchandise file names and cache.Save(newMerchVideo, false, false).
        /// </summary>
        public async Task ConfirmNewMerchandiseVideo()
        {
            if (newMerchVideo != null)
            {
                await api.AddVideoBio(newMerchVideo);
                cache.Save(newMerchVideo, false, false);
                File.Copy(Path.Combine(GetLocalSaveDirectory(), "TempMerchandise.mp4"),
                    Path.Combine(GetLocalSaveDirectory(), "Merchandise.mp4"), true);
                savedMerchVideo = newMerchVideo;
                savedMerchVideo.LocalFilePath = Path.Combine(GetLocalSaveDirectory(), "Merchandise.mp4");
                newMerchVideo = null;
            }
        }

        #endregion

        #region User

        /// <summary>
        /// Fetches the user only when no user is held or the held user's id differs from the
        /// synchronisation service's current id. It then also clears both video bio fields so they
        /// reload for that user.
        /// </summary>
        public async Task<UserUIWrapper> GetUser()
        {
            if (currentUser?.User?.UserId != sync.GetCurrentUserId())
            {
                currentUser = new UserUIWrapper(await api.GetUser(), this);
                savedVideoBio = null;
                newVideoBio = null;
            }
            return currentUser;
        }

        /// <summary>
        /// The local user is replaced before the upload, so it stays updated even if the API call
        /// throws.
        /// </summary>
        public async Task UpdateUser(UserUIWrapper user)
        {
            currentUser = user;
            await api.UpdateUser(user.User);
        }

        #endregion

        #region helpers

        public BitmapImage GetAvatar(User user)
        {
            return ImageUtils.GetAvatar(user);
        }

        #endregion

        #region db related

        public void Save(VideoSectionUIModel section)
        {
            cache.Save(section);
        }

        public void SaveChanges()
        {
            cache.SaveChanges();
        }

        #endregion

        #region merchandise

        public async Task SetLogo(string logoPath)
        {
            await api.SetLogo(logoPath);
        }

        /// <summary>
        /// Needs a current user from GetUser. A blank logo URL returns null without downloading;
        /// otherwise the logo is written to GetLogoPath and loaded from there.
        /// </summary>
        public async Task<BitmapImage> DownloadLogo()
        {
            if (string.IsNullOrWhiteSpace(currentUser.User.LogoUrl))
            {
                return null;
            }
            await api.DownloadImage(currentUser.User.LogoUrl, GetLogoPath());
            return ImageUtils.CreateNonLockingBitmap(GetLogoPath());
        }

        /// <summary>
        /// Creates merchandise from the file at GetLogoPath without awaiting. Only a faulted task
        /// is logged, so callers never see the outcome.
        /// </summary>
        public void SetMerchandiseLogo()
        {
            api.CreateMerchandise(GetLogoPath()).ContinueWith(t => logger.Error<AggregateException>("error uploading tshirt", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
        #endregion
    }
}
