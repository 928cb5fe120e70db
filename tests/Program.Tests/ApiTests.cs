/*
 * Runs the app's backend calls against ApiServer, started in-process on a free loopback port with
 * its files under a temp folder. The Server fixture starts it once per class, signs "tester" in,
 * and builds an ApiFileService over a NetworkBufferService that every test shares. Tests upload
 * projects, sessions and an ffmpeg-made chunk, then read the results back through the API or
 * straight from the user's UserData on the Backend, taking a lock on it. Join with a null user
 * gives a signed-out client for the failure paths, which are checked through thrown
 * InvalidOperationException, retry counts, null or false fallbacks and AuthenticationFailedEvent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using ApiServer;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using IdentityModel.OidcClient;
using MainDBEntities.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SharedFunctions;
using This.Events;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 004's backend jobs through NetworkBufferService, ApiFileService and ContentService, joined as Bootstrapper
    /// joins them, against the stand-in stubs/ApiServer started in-process on a free loopback port.
    /// </summary>
    public class ApiTests : IClassFixture<ApiTests.Server>
    {
        /// <summary>
        /// Each test is cut off after this many milliseconds, so a request that never completes
        /// fails its test instead of hanging the run.
        /// </summary>
        private const int TimeoutMs = 120000;
        /// <summary>
        /// A logger with no sinks: the services require one, but nothing here reads its output.
        /// </summary>
        private static readonly Serilog.ILogger logger = new Serilog.LoggerConfiguration().CreateLogger();
        private readonly Server server;
        private readonly ApiFileService api;
        /// <summary>
        /// The server's in-memory store for "tester", which the server's handlers also use, so
        /// tests lock it before reading it directly.
        /// </summary>
        private readonly UserData data;

        public ApiTests(Server server)
        {
            this.server = server;
            (api, data) = (server.Api, server.Backend.Users[Backend.UserId("tester")]);
        }

        /// <summary>
        /// xUnit makes one instance for the whole class, calls InitializeAsync before the first
        /// test and DisposeAsync after the last.
        /// </summary>
        public class Server : IAsyncLifetime
        {
            public WebApplication App;
            public Backend Backend;
            public string Folder;
            public ApiFileService Api;
            public NetworkBufferService Network;

            public async Task InitializeAsync()
            {
                // One fresh folder per run holds the server's files, the ffmpeg outputs and the
                // downloads, and DisposeAsync removes all of them.
                Folder = Directory.CreateTempSubdirectory("ApiTests").FullName;
                // The server's files go in the "server" subfolder, apart from the test-made videos
                // and the "down" copies, so a comparison never reads a file against itself.
                App = ApiServer.Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--Files", Path.Combine(Folder, "server") });
                await App.StartAsync();
                // This is the same singleton the handlers use, so tests see the data exactly as it
                // was stored.
                Backend = App.Services.GetRequiredService<Backend>();
                (Api, Network, _) = Join("tester");
            }

            /// <summary>
            /// The services as Bootstrapper binds them. The app signs in through its WPF
            /// LoginViewModel, which can't run here: the stand-in's sign-in gives the access token,
            /// put where AuthorisationService.Login keeps it, then LoggedInEvent hands it on.
            /// </summary>
            public (ApiFileService api, NetworkBufferService network, List<object> authFailures) Join(string user, string url = null)
            {
                // The url parameter lets a test point a client at another server, as the dropping
                // server in the last test does.
                var settings = new Settings { [ConfigKeys.StoneApiUrl] = (url ?? App.Urls.First()) + "/", [ConfigKeys.ConnectivityCheckAddress] = "127.0.0.1" };
                var events = new EventAggregator();
                var authFailures = new List<object>();
                // Every AuthenticationFailedEvent payload is collected, so a test can assert that
                // one was raised.
                events.GetEvent<AuthenticationFailedEvent>().Subscribe(authFailures.Add);
                var auth = new AuthorisationService(settings, events, logger, null);
                var network = new NetworkBufferService(auth, events, settings, new Notifications(), logger);
                if (user != null)
                {
                    // With a null user nothing is set here, which gives the signed-out client
                    // whose /api requests the tests expect to be refused.
                    typeof(AuthorisationService).GetProperty(nameof(auth.Result)).SetValue(auth, new SignedIn(Backend.SignIn(user)));
                    events.GetEvent<LoggedInEvent>().Publish(Backend.UserId(user).ToString());
                }
                return (new ApiFileService(network, logger), network, authFailures);
            }

            public async Task DisposeAsync()
            {
                await App.DisposeAsync();
                Directory.Delete(Folder, true);
            }
        }

        /// <summary>LoginResult's setters are internal to OidcClient; this one carries the stand-in's token.</summary>
        private class SignedIn : LoginResult
        {
            private readonly string token;
            public SignedIn(string token) => this.token = token;
            /// <summary>
            /// Only AccessToken is overridden; every other LoginResult member keeps its base value.
            /// </summary>
            public override string AccessToken => token;
        }

        /// <summary>ConfigService reads its assembly's attributes, one of them WPF's ThemeInfo, so it can't run here.</summary>
        private class Settings : Dictionary<ConfigKeys, object>, IConfigService
        {
            /// <summary>
            /// The stored object is cast straight to T, so a value must be stored as the exact type
            /// it is read as: an int stored and read as long throws InvalidCastException. A missing
            /// key gives defaultValue.
            /// </summary>
            public T Get<T>(ConfigKeys key, T defaultValue = default) => TryGetValue(key, out var value) ? (T)value : defaultValue;
            public void Set<T>(ConfigKeys key, T value) => this[key] = value;
            public string GetAppSettingsPath() => null;
            public string GetSettingsFile() => null;
            /// <summary>
            /// There is no file behind these settings, so saving does nothing.
            /// </summary>
            public void Save() { }
        }

        /// <summary>The app's NotificationService needs a WPF dispatcher; the network checks' notices are not shown here.</summary>
        private class Notifications : INotificationService
        {
            /// <summary>
            /// Counts RemoveNotification calls; FailedRedactTakesDownItsProgressNotice expects
            /// exactly one.
            /// </summary>
            public int Removed;
            public event PropertyChangedEventHandler PropertyChanged;
            public ObservableCollection<Notification> GetCurrentNotifications() => new();
            /// <summary>
            /// The same notification is handed back, so a caller can later pass it to
            /// RemoveNotification.
            /// </summary>
            public Notification Notify(Notification notification) => notification;
            public Notification Notify(string shortText, NotificationType type, string detailText = "", Exception exception = null, bool progressSpinner = false) => null;
            public void RenewNotification(Notification notification) { }
            public void RemoveNotification(Notification notification) => Removed++;
        }

        /// <summary>ContentCachingService starts a WPF DispatcherTimer; Redact's calls to the cache after the server's redaction are answered here.</summary>
        public class Cache : DispatchProxy
        {
            public Session Session;
            /// <summary>
            /// GetSession answers with Session, any method returning Task gets a completed task so
            /// awaits finish, and everything else gets null.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                method.Name == nameof(IContentCachingService.GetSession) ? Session : method.ReturnType == typeof(Task) ? Task.CompletedTask : null;
        }

        /// <summary>
        /// Makes a one-second 160x120, 10 fps test video with a sine tone, then uploads project,
        /// session and chunk in that order, each parent before the item that carries its id.
        /// </summary>
        private async Task<(Project project, Session session, LocalChunk chunk)> UploadChunk()
        {
            var project = new Project { ProjectId = Guid.NewGuid(), Title = "Trip", Description = "By the sea" };
            var session = new Session { SessionId = Guid.NewGuid(), ProjectId = project.ProjectId, Title = "Beach" };
            string file = Path.Combine(server.Folder, session.SessionId + ".mp4");
            await VideoUtils.RunFfmpeg($@"-f lavfi -i testsrc=size=160x120:rate=10:duration=1 -f lavfi -i sine=duration=1 -pix_fmt yuv420p -y ""{file}""", 30000);
            var chunk = new LocalChunk(file, session.SessionId, 0, 0, false, TimeSpan.FromSeconds(1), 1, "Beach 1", true, ChunkTypeEnum.Normal);
            await api.Upload(project);
            await api.Upload(session);
            await api.Upload(chunk);
            return (project, session, chunk);
        }

        private async Task<byte[]> Download(Chunk chunk)
        {
            // A random name under "down" keeps each download from colliding with another one or
            // overwriting the uploaded file.
            var copy = new LocalChunk(chunk, Path.Combine(server.Folder, "down", Guid.NewGuid() + ".mp4"));
            await api.DownloadChunkVideo(copy);
            Assert.True(copy.LocalFileExists);
            return File.ReadAllBytes(copy.LocalFilePath);
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task ProjectIsCreatedRenamedAndDeleted()
        {
            var project = new Project { ProjectId = Guid.NewGuid(), Title = "Trip", Description = "By the sea" };
            await api.Upload(project);
            // The check reads the project back through the API rather than trusting the local
            // object.
            Assert.Equal("By the sea", (await api.GetProject(project.ProjectId)).Description);
            project.Title = "Road trip";
            await api.Update(project);
            Assert.Equal("Road trip", (await api.GetProject(project.ProjectId)).Title);

            await api.DeleteProject(project.ProjectId);
            // Deletion is checked in the server's store, since GetProject on a missing id throws
            // (see FailureStatusIsRetriedUpToMaxRetriesThenReachesTheCaller).
            Assert.False(data.Projects.ContainsKey(project.ProjectId));
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task ChunkIsUploadedWithItsSessionAndFetchedBackThroughItsFileUri()
        {
            var (_, session, chunk) = await UploadChunk();
            Assert.Equal("Beach", (await api.GetSession(session.SessionId)).Title);
            Assert.Equal(session.SessionId, (await api.GetChunk(chunk.Chunk.ChunkId)).SessionId);
            // Byte-for-byte equality shows the server stored and served the uploaded file
            // unchanged.
            Assert.Equal(File.ReadAllBytes(chunk.LocalFilePath), await Download(chunk.Chunk));
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task RedactReturnsOnceTheServerHasRedactedTheVideo()
        {
            var (_, session, chunk) = await UploadChunk();
            // DispatchProxy.Create returns an IContentCachingService whose calls all go to
            // Cache.Invoke; the cast through object reaches the Session field.
            var cache = DispatchProxy.Create<IContentCachingService, Cache>();
            ((Cache)(object)cache).Session = session;
            var content = new ContentService(api, null, cache, new EventAggregator(), new Notifications(), null, new TestDispatcherWrapper(), logger);
            // data.Videos maps the chunk id to a file name under FilesFolder; bytes that differ
            // from the uploaded file show the server rewrote that video before Redact returned.
            await content.Redact(new List<VideoSectionUIModel> { new(Guid.NewGuid(), 200, 700, session.SessionId, "Face", false, true) });
            // Read at once: the playback reloaded after Redact must find the video redacted.
            lock (data) Assert.NotEqual(File.ReadAllBytes(chunk.LocalFilePath), File.ReadAllBytes(Path.Combine(server.Backend.FilesFolder, data.Videos[chunk.Chunk.ChunkId])));
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task FailedRedactTakesDownItsProgressNotice()
        {
            // A signed-out client, so the redact request fails.
            var (signedOut, _, _) = server.Join(null);
            var notices = new Notifications();
            var content = new ContentService(signedOut, null, DispatchProxy.Create<IContentCachingService, Cache>(), new EventAggregator(), notices, null, new TestDispatcherWrapper(), logger);
            await Assert.ThrowsAsync<InvalidOperationException>(() => content.Redact(new List<VideoSectionUIModel> { new(Guid.NewGuid(), 200, 700, Guid.NewGuid(), "Face", false, true) }));
            // The progress notice is removed exactly once, even though Redact threw.
            Assert.Equal(1, notices.Removed);
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task HighlightSectionsRoundTripAndInvalidJsonGivesTheNullFallback()
        {
            var sessionId = Guid.NewGuid();
            var section = new VideoSection { VideoSectionId = Guid.NewGuid(), SessionId = sessionId, Title = "Goal", StartTime = 100, EndTime = 900 };
            await api.SetHighlightSections(sessionId, new List<VideoSection> { section });
            var back = Assert.Single(await api.GetHighlightSections(sessionId));
            // All four fields are compared at once as a tuple, so one assertion covers the whole
            // round trip.
            Assert.Equal((section.VideoSectionId, "Goal", 100, 900), (back.VideoSectionId, back.Title, back.StartTime, back.EndTime));

            // A body that is not JSON must reach GetHighlightSections as the JsonReaderException it
            // catches, not as an InvalidOperationException that it lets through.
            var garbled = Guid.NewGuid();
            // JRaw writes "<html>" verbatim inside the array, so the stored body is not valid
            // JSON.
            lock (data) data.HighlightSections[garbled] = new JArray(new JRaw("<html>"));
            Assert.Null(await api.GetHighlightSections(garbled));
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task PublishGivesTheEmbedHtmlAndUnpublishTakesItBack()
        {
            var (project, _, _) = await UploadChunk();
            await api.Publish(project);
            var published = await api.GetProject(project.ProjectId);
            Assert.True(published.IsPublished);
            // The closing quote after PublishedId shows the id ends the attribute value, not just
            // appears as a prefix of a longer one.
            Assert.Contains($"/widget/{published.PublishedId}\"", await api.GetEmbedHtml(project.ProjectId, NetworkBufferService.Priority.High));

            Assert.True(await api.Unpublish(project.ProjectId));
            Assert.False((await api.GetProject(project.ProjectId)).IsPublished);
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task TelemetryEventReachesTheBackend()
        {
            await api.TrackEvent(new Dictionary<string, string> { ["EventName"] = "ProjectCreated", ["Projects"] = "3" });
            // Telemetry entries are string dictionaries, keyed as TrackEvent sent them.
            lock (data) Assert.Contains(data.Telemetry, t => t["EventName"] == "ProjectCreated" && t["Projects"] == "3");
        }

        /// <summary>
        /// A failure status must complete the request, or these would wait for ever.
        /// </summary>
        [Fact(Timeout = TimeoutMs)]
        public async Task FailureStatusIsRetriedUpToMaxRetriesThenReachesTheCaller()
        {
            // A random project id is unknown to the server, so every attempt gets 404.
            var request = new BufferedNetworkRequest<Project>($"api/Project/{Guid.NewGuid()}", HttpMethod.Get) { MaxRetries = 2 };
            await Assert.ThrowsAsync<InvalidOperationException>(() => server.Network.DoRequest(request));
            // RetryCount stops at MaxRetries (2), and Response still holds the last 404.
            Assert.Equal((2, HttpStatusCode.NotFound), (request.RetryCount, request.Response.StatusCode));

            await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetProject(Guid.NewGuid()));
            // Unpublish reports failure as false rather than throwing.
            Assert.False(await api.Unpublish(Guid.NewGuid()));
        }

        [Fact(Timeout = TimeoutMs)]
        public async Task RejectedTokenRaisesAuthenticationFailedAndTheCallGetsItsFallback()
        {
            var (signedOut, _, authFailures) = server.Join(null);
            // On 401 GetVideoBio gives its null fallback, and the failure is raised as an event
            // instead of being thrown.
            Assert.Null(await signedOut.GetVideoBio());
            Assert.NotEmpty(authFailures);

            // A network failure in the auth check after a 401 must leave the request to its retries.
            await using var dropping = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            // The HEAD auth check aborts the connection, which looks like a network failure, while
            // every other route answers 401.
            dropping.MapMethods("api/Stream/AuthCheck", new[] { "HEAD" }, (HttpContext c) => c.Abort());
            dropping.MapFallback(() => Results.Unauthorized());
            await dropping.StartAsync();
            var request = new BufferedNetworkRequest<Project>($"api/Project/{Guid.NewGuid()}", HttpMethod.Get) { MaxRetries = 1 };
            // The request still ends in InvalidOperationException after its single retry, rather
            // than hanging or failing some other way.
            await Assert.ThrowsAsync<InvalidOperationException>(() => server.Join(null, dropping.Urls.First()).network.DoRequest(request));
        }
    }
}
