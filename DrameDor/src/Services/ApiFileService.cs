/*
 * Wraps the server's REST API for chunks, sessions, projects, posters, feedback, highlights, the
 * user profile and telemetry. Each method builds a relative "api/..." path and serializes its
 * payload with Newtonsoft.Json as JSON or multipart form data. It wraps that payload in a
 * BufferedNetworkRequest and passes it to the shared NetworkBufferService with a priority, mostly
 * High. Typed reads use BufferedNetworkRequest<T>, so DoRequest<T> hands back a deserialized
 * object. Most methods catch JsonReaderException and/or InvalidOperationException, log them, and
 * return null, an empty list or false; other exceptions reach the caller. Video and poster
 * downloads first ask the API for a blob URI, then fetch that absolute URI and copy the stream to
 * disk, while DownloadImage uses its own HttpClient instead.
 */
using MainDBEntities.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Ninject;
using Serilog;
using Newtonsoft.Json;
using DrameDor.Models;
using Newtonsoft.Json.Linq;
using SharedFunctions;
using System.Threading;

namespace DrameDor.Services
{
    /// <summary>
    /// Holds no state beyond the two injected dependencies; every method builds a fresh request
    /// object per call.
    /// </summary>
    public class ApiFileService : IApiFileService
    {

        /// <summary>
        /// Queue through which every call except DownloadImage is sent; each method passes its
        /// priority straight through to DoRequest.
        /// </summary>
        private NetworkBufferService network { get; }
        private ILogger logger { get; }

        /// <summary>
        /// Both dependencies are stored as given, with no null check.
        /// </summary>
        public ApiFileService(NetworkBufferService networkBufferService, ILogger logger)
        {
            this.network = networkBufferService;
            this.logger = logger;
        }

        /// <summary>
        /// Sends the local video file and its metadata together as one multipart POST to
        /// "api/Chunk".
        /// </summary>
        public async Task Upload(LocalChunk chunk)
        {
            var uploadUrl = $"api/Chunk";
            
            /* Add content to the request */
            using MultipartFormDataContent formData = new MultipartFormDataContent();
            // The file must stay open until the request has been sent, because StreamContent reads
            // it only then; a missing file throws FileNotFoundException here, outside the try, so
            // that reaches the caller.
            using var stream = File.OpenRead(chunk.LocalFilePath);

            formData.Add(new StreamContent(stream), "Video", "Video");
            // Only chunk.Chunk is serialized, not the surrounding LocalChunk with its local file
            // path.
            var json = JsonConvert.SerializeObject(chunk.Chunk);
            formData.Add(new StringContent(json, Encoding.UTF8, "application/json"), "Chunk");

            var request = new BufferedNetworkRequest(uploadUrl, HttpMethod.Post, formData, true, true);

            // Only InvalidOperationException is logged and swallowed, so callers see a normal
            // return even when the upload failed that way; every other exception propagates.
            try {
                await network.DoRequest(request, priority: NetworkBufferService.Priority.High);
            } catch (InvalidOperationException e) {
                logger.Error(e, "Failed to upload chunk: " + e.Message);
            }
        }

        /// <summary>
        /// Creates a session with POST and has no try, so every failure reaches the caller;
        /// Update(Session) uses the same path with PUT.
        /// </summary>
        public async Task Upload(Session session)
        {
            var uploadUrl = $"api/Session";
            
            string json = JsonConvert.SerializeObject(session);
            var data = new StringContent(json, Encoding.UTF8, "application/json");

            BufferedNetworkRequest request = new BufferedNetworkRequest(uploadUrl, HttpMethod.Post, data);
            await network.DoRequest(request, priority: NetworkBufferService.Priority.High);
        }
        
        /// <summary>
        /// Same pattern as the session upload: POST to "api/Project", with no error handling, so
        /// failures propagate.
        /// </summary>
        public async Task Upload(Project project) {
            var uploadUrl = $"api/Project";
            
            string json = JsonConvert.SerializeObject(project);
            var data = new StringContent(json, Encoding.UTF8, "application/json");

            BufferedNetworkRequest request = new BufferedNetworkRequest(uploadUrl, HttpMethod.Post, data);
            await network.DoRequest(request, priority: NetworkBufferService.Priority.High);
        }

        /// <summary>
        /// Sends only the Chunk metadata as JSON via PUT; the video file is not sent again.
        /// </summary>
        public async Task Update(Chunk chunk)
        {
            var putUrl = $"api/Chunk";

            string json = JsonConvert.SerializeObject(chunk);
            var data = new StringContent(json, Encoding.UTF8, "application/json");

            BufferedNetworkRequest request = new BufferedNetworkRequest(putUrl, HttpMethod.Put, data);
            await network.DoRequest(request, priority: NetworkBufferService.Priority.High);
        }

        public async Task Update(Session session)
        {
            var putUrl = $"api/Session";

            string json = JsonConvert.SerializeObject(session);
            var data = new StringContent(json, Encoding.UTF8, "application/json");

            BufferedNetworkRequest request = new BufferedNetworkRequest(putUrl, HttpMethod.Put, data);
            await network.DoRequest(request, priority: NetworkBufferService.Priority.High);
        }

        public async Task Update(Project project)
        {
            var putUrl = $"api/Project";

            string json = JsonConvert.SerializeObject(project);
            var data = new StringContent(json, Encoding.UTF8, "application/json");

            BufferedNetworkRequest request = new BufferedNetworkRequest(putUrl, HttpMethod.Put, data);
            await network.DoRequest(request, priority: NetworkBufferService.Priority.High);
        }
        
        /// <summary>
        /// Returns null when reading the response throws JsonReaderException; other exceptions
        /// propagate. GetSession and GetProject follow the same pattern.
        /// </summary>
        public async Task<Chunk> GetChunk(Guid chunkId)
        {
            try {
                var targetUri = $"api/Chunk/{chunkId}";
                // A GET carries no body, hence the null content; the generic type argument is the
                // type DoRequest<Chunk> returns.
                var request = new BufferedNetworkRequest<Chunk>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<Chunk>(request, NetworkBufferService.Priority.High);
            } catch (JsonReaderException e) {
                logger.Error(e, "Error getting chunk");
            }

            return null;
        }

        public async Task<Session> GetSession(Guid sessionId)
        {
            try {
                var targetUri = $"api/Session/{sessionId}";
                var request = new BufferedNetworkRequest<Session>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<Session>(request, NetworkBufferService.Priority.High);
            } catch (JsonReaderException e) {
                logger.Error(e, "Error getting session");
            }

            return null;
        }
        
        public async Task<Project> GetProject(Guid projectId)
        {
            try {
                var targetUri = $"api/Project/{projectId}";
                var request = new BufferedNetworkRequest<Project>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<Project>(request, NetworkBufferService.Priority.High);
            } catch (JsonReaderException e) {
                logger.Error(e, "Error getting project");
            }

            return null;
        }

        /// <summary>
        /// On JsonReaderException this returns an empty list rather than null, so callers can
        /// iterate the result in that case without a null check; GetSessions and GetChunkList do
        /// the same.
        /// </summary>
        public async Task<List<Project>> GetProjectList()
        {
            try
            {
                var targetUri = "api/Project/List";
                var request = new BufferedNetworkRequest<List<Project>>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<List<Project>>(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error getting project list");
            }

            return new List<Project>();
        }

        /// <summary>
        /// Returns the raw JArray from "api/Project/content" without mapping it to model types; on
        /// JsonReaderException it returns null.
        /// </summary>
        public async Task<JArray> GetUserContent()
        {
            try
            {
                var targetUri = "api/Project/content";
                var request = new BufferedNetworkRequest<JArray>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<JArray>(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error getting project list");
            }

            return null;
        }

        /// <summary>
        /// Deletes by id with no body. Only JsonReaderException is caught, so any other failure
        /// surfaces to the caller; DeleteSession and DeleteProject mirror this.
        /// </summary>
        public async Task DeleteChunk(Guid chunkId)
        {
            try
            {
                var targetUri = $"api/Chunk/{chunkId}";
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Delete, null);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error deleting chunk");
            }
        }

        public async Task DeleteSession(Guid sessionId)
        {
            try {
                var targetUri = $"api/Session/{sessionId}";
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Delete, null);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
            } catch (JsonReaderException e) {
                logger.Error(e, "Error deleting session");
            }
        }

        public async Task DeleteProject(Guid projectId)
        {
            try {
                var targetUri = $"api/Project/{projectId}";
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Delete, null);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
            } catch (JsonReaderException e) {
                logger.Error(e, "Error deleting project");
            }
        }

        public async Task<List<Session>> GetSessions(Guid projectId)
        {
            try
            {
                var targetUri = $"api/Session/list/{projectId}";
                var request = new BufferedNetworkRequest<List<Session>>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<List<Session>>(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error getting session list");
            }

            return new List<Session>();
        }

        public async Task<List<Chunk>> GetChunkList(Guid sessionId)
        {
            try
            {
                var targetUri = $"api/Chunk/List/{sessionId}";
                var request = new BufferedNetworkRequest<List<Chunk>>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<List<Chunk>>(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error getting chunk list");
            }

            return new List<Chunk>();
        }

        /// <summary>
        /// Downloads a chunk's video to LocalFilePath in two requests and sets LocalFileExists once
        /// a file is in place.
        /// </summary>
        public async Task DownloadChunkVideo(LocalChunk chunk)
        {
            Uri fileUri = null;
            BufferedNetworkRequest<Uri> uriRequest = null;
            try {
                // The first step asks the API for the blob URI of the chunk's video; the video
                // itself is fetched from that URI below.
                var targetUri = $"api/Chunk/FileUri/{chunk.Chunk.ChunkId}";
                uriRequest = new BufferedNetworkRequest<Uri>(targetUri, HttpMethod.Get, null);
                fileUri = await network.DoRequest<Uri>(uriRequest, NetworkBufferService.Priority.High);
            } catch (JsonReaderException e) {
                logger.Error(e, "Error getting chunk blob uri");
            }
            // Continues only with an absolute URI. A null result, including one left null by a
            // JsonReaderException, or a relative URI falls through to the debug log, and
            // LocalFileExists is left unchanged.
            if(fileUri?.IsAbsoluteUri ?? false) {
                try {
                    // An existing file at LocalFilePath counts as already downloaded; its size and
                    // content are not checked, and no request is sent.
                    if (File.Exists(chunk.LocalFilePath))
                    {
                        chunk.LocalFileExists = true;
                        return;
                    }
                    // Creates the parent folder; this is a no-op if the folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(chunk.LocalFilePath));
                    // The full absolute blob URI is passed here instead of an "api/..." path, with
                    // the flags set to (false, true).
                    var request = new BufferedNetworkRequest<Stream>(fileUri.AbsoluteUri, HttpMethod.Get, null, false, true);
                    await network.DoRequest<Stream>(request, NetworkBufferService.Priority.High);
                    // The response stream is taken from request.Awaitable after DoRequest has
                    // finished, not from DoRequest's return value.
                    using (Stream httpStream = await request.Awaitable)
                    {
                        try
                        {
                            using (FileStream fileStream = File.Create(chunk.LocalFilePath))
                            {
                                using var streamReader = new StreamReader(httpStream);
                                // CopyTo is synchronous, so the whole download is copied on the
                                // current thread before the method continues.
                                httpStream.CopyTo(fileStream);
                                fileStream.Flush();
                            }
                        }
                        catch
                        {
                            // A partly written file would otherwise be taken as complete later.
                            File.Delete(chunk.LocalFilePath);
                            throw;
                        }
                    }

                    // Reached only after the copy completed; a failed copy deletes the file and
                    // rethrows, so the flag keeps its old value.
                    chunk.LocalFileExists = true;

                } catch (IOException e) {
                    // Only IOException is logged here, including one rethrown by the cleanup block
                    // above; other exceptions propagate.
                    logger.Error(e, "Error saving chunk video file");
                }
            } else {
                // The null-conditionals cover a request that was never created or has no response,
                // for example when its constructor threw.
                logger.Debug($"Error getting chunk blob file: {uriRequest?.Response?.StatusCode} {uriRequest?.Response?.ReasonPhrase}");
            }
        }

        /// <summary>
        /// Publishes with a GET at Normal priority; the response body is ignored, and only
        /// JsonReaderException is caught.
        /// </summary>
        public async Task Publish(Project project)
        {
            try
            {
                var targetUri = $"api/Publish/{project.ProjectId}";
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Get, null);
                await network.DoRequest(request, NetworkBufferService.Priority.Normal);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error publishing project");
            }
        }
        
        /// <summary>
        /// Uploads the image as multipart part "Image". A missing file makes File.OpenRead throw
        /// inside the try, but only JsonReaderException is caught, so that error reaches the
        /// caller.
        /// </summary>
        public async Task SetPoster(string imagePath, Guid sessionId)
        {
            try
            {
                var targetUri = $"api/Session/Poster/{sessionId}";
                using MultipartFormDataContent formData = new MultipartFormDataContent();
                using var stream = File.OpenRead(imagePath);
                formData.Add(new StreamContent(stream), "Image", "Image");
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Post, formData);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error uploading poster");
            }
        }

        /// <summary>
        /// Returns true after writing the poster, when CancelAndReturnIfNotNull returns non-null,
        /// or when an IOException leaves a file at imagePath. Returns false on cancellation, a
        /// missing or relative URI, a null stream, or any other caught error.
        /// </summary>
        public async Task<bool> GetPoster(string imagePath, Guid sessionId, NetworkBufferService.Priority priority, Func<object> CancelAndReturnIfNotNull = null, CancellationToken cancellation = default)
        {
            Uri fileUri = null;
            try {
                var targetUri = $"api/Session/Poster/{sessionId}";
                BufferedNetworkRequest<Uri> request = new BufferedNetworkRequest<Uri>(targetUri, HttpMethod.Get, null, true, false, cancellation);
                // The same callback is attached here and to the file request below.
                request.CancelAndReturnIfNotNull = CancelAndReturnIfNotNull;
                fileUri = await network.DoRequest<Uri>(request, priority);
            } catch (JsonReaderException e) {
                logger.Error(e, "Error downloading poster");
            } catch(TaskCanceledException e) {
                logger.Error(e, "Downloading poster cancelled");
                return false;
            } catch (InvalidOperationException e) {
                logger.Error(e, "Downloading poster faiiled");
                return false;
            }
            if (fileUri?.IsAbsoluteUri ?? false) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(imagePath));

                    try
                    {
                        // Checked again between the two requests: a non-null callback result ends
                        // with true and a cancelled token ends with false, neither of them writing
                        // a file.
                        var cancelResult = CancelAndReturnIfNotNull?.Invoke();
                        if(cancelResult != null) return true;
                        if(cancellation.IsCancellationRequested) return false;
                        // The flags here are (false, false), unlike the (false, true) of the chunk
                        // video download.
                        BufferedNetworkRequest<Stream> request = new BufferedNetworkRequest<Stream>(fileUri.AbsoluteUri, HttpMethod.Get, null, false, false);
                        request.CancelAndReturnIfNotNull = CancelAndReturnIfNotNull;

                        Directory.CreateDirectory(Path.GetDirectoryName(imagePath));
                        // The call goes through ExceptionUtils.OutsourceException; a null stream
                        // from it counts as failure and returns false before any file is created.
                        using (Stream httpStream = await ExceptionUtils.OutsourceException(network.DoRequest<Stream>, request, priority)) {
                            if (httpStream == null) return false;
                            // File.Create overwrites any poster already at imagePath.
                            using (FileStream fileStream = File.Create(imagePath))
                            {
                                using var streamReader = new StreamReader(httpStream);
                                httpStream.CopyTo(fileStream);
                                fileStream.Flush();
                                return true;
                            }
                        }
                    } catch(IOException e) {
                        // Any IOException returns whether a file exists at imagePath, so a poster
                        // left from an earlier run still counts as success; only
                        // DirectoryNotFoundException is logged.
                        if(e is DirectoryNotFoundException) logger.Error(e, "Error writing session poster file");
                        return File.Exists(imagePath);
                    }
                } catch(Exception e) {
                    // Any other exception from the file steps is logged at debug level, and the
                    // method then returns false.
                    logger.Debug(e, "Error while downloading poster: " + e.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the response as a dynamic object and returns its "html" member as a string; for
        /// example {"html":"abc"} yields "abc". Only JsonReaderException is caught.
        /// </summary>
        public async Task<string> GetEmbedHtml(Guid projectId, NetworkBufferService.Priority priority)
        {
            try
            {
                var targetUri = $"api/Stream/{projectId}/html";
                var request = new BufferedNetworkRequest<dynamic>(targetUri, HttpMethod.Get, null);
                dynamic result = await network.DoRequest<dynamic>(request, priority);
                return result["html"].ToString();
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error getting embedHtml");
            }

            return null;
        }

        /// <summary>
        /// Each key in files becomes the form field and file name, and its value is the local path
        /// read into that part; for example "log.txt" mapped to a path adds a part named log.txt
        /// holding that file.
        /// </summary>
        public async Task<String> SendFeedback(string feedbackSubject, string feedbackText, Dictionary<string, string> files)
        {
            var streams = new List<Stream>();

            try
            {
                var targetUri = $"api/Feedback";

                /* Create form-formatted request body */
                using MultipartFormDataContent formData = new MultipartFormDataContent();
                foreach (var fileName in files.Keys)
                {
                    // FileShare.ReadWrite lets a file be attached even while another process still
                    // has it open for writing.
                    Stream stream = File.Open(files[fileName], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The streams are kept in this list so they can be disposed once the request
                    // has completed.
                    streams.Add(stream);
                    formData.Add(new StreamContent(stream), fileName, fileName);
                }

                // Version falls back to "Debug" when Application.Current is not an App or its
                // VersionString is null.
                var feedback = new Feedback
                {
                    Body = feedbackText,
                    Subject = feedbackSubject,
                    Version = (Application.Current as App)?.VersionString ?? "Debug"
                };

                var json = JsonConvert.SerializeObject(feedback);
                formData.Add(new StringContent(json, Encoding.UTF8, "application/json"), "Feedback");

                /* Expect an error string as response */
                var request = new BufferedNetworkRequest<string>(targetUri, HttpMethod.Post, formData, true, false);
                // The response body comes back as a plain string and is returned unchanged to the
                // caller.
                var result = await network.DoRequest<string>(request, NetworkBufferService.Priority.High);

                streams.ForEach(s => s.Dispose());
                return result;
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error getting session");
            }

            return null;
        }

        /// <summary>
        /// Posts the redaction ranges for one or more sessions as a JSON array in a single request.
        /// </summary>
        public async Task Redact(List<VideoSectionUIModel> redactions)
        {
            try
            {
                var targetUri = $"api/Session/redact";

                // Newtonsoft writes a Tuple as an object with Item1 to Item3; a section with
                // SessionId g, StartTime 10 and EndTime 25 becomes
                // {"Item1":"g","Item2":10,"Item3":25}.
                var json = JsonConvert.SerializeObject(redactions.Select(r => new Tuple<Guid,int,int>(r.SessionId, r.StartTime, r.EndTime)));
                var data = new StringContent(json, Encoding.UTF8, "application/json");

                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Post, data);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
            } catch (JsonReaderException e)
            {
                logger.Error(e, "Error redacting session");
                // Unlike most methods here, the failure is logged and then rethrown as
                // InvalidOperationException, so callers of Redact do see it.
                throw new InvalidOperationException("Redact error", e);
            }
        }

        /// <summary>
        /// Returns null, not an empty list, on JsonReaderException; callers must check for null.
        /// </summary>
        public async Task<List<VideoSection>> GetHighlightSections(Guid sessionId)
        {
            try
            {
                var targetUri = $"api/Session/{sessionId}/HighlightSections";
                var request = new BufferedNetworkRequest<List<VideoSection>>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<List<VideoSection>>(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error getting session highlight sections");
            }

            return null;
        }

        /// <summary>
        /// Replaces the session's highlight sections with a PUT to the same path that
        /// GetHighlightSections reads.
        /// </summary>
        public async Task SetHighlightSections(Guid sessionId, List<VideoSection> videoSections)
        {
            try
            {
                var targetUri = $"api/Session/{sessionId}/HighlightSections";

                /* Create application/json payload */
                var json = JsonConvert.SerializeObject(videoSections);
                var data = new StringContent(json, Encoding.UTF8, "application/json");

                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Put, data);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error setting session highlight sections");
            }
        }

        /// <summary>
        /// Fetches all video-bio chunks and returns the one with the latest Uploaded value; for
        /// example, chunks uploaded at t1 &lt; t2 yield the t2 chunk. An empty list gives null
        /// through FirstOrDefault.
        /// </summary>
        public async Task<Chunk> GetVideoBio()
        {
            try {
                var targetUri = $"api/Chunk/VideoBios";
                var request = new BufferedNetworkRequest<List<Chunk>>(targetUri, HttpMethod.Get, null);
                var result = await network.DoRequest<List<Chunk>>(request, NetworkBufferService.Priority.High);
                return result.OrderByDescending(c => c.Uploaded)
                    .FirstOrDefault(); } 
            catch (JsonReaderException jre) {
                logger.Error(jre, "Error getting video bio");
            } catch (InvalidOperationException ioe)
            {
                // An InvalidOperationException, from the request or the query, is logged as "not
                // found", and the method returns null.
                logger.Error(ioe, "Video bio not found");
            }
            return null;
        }

        /// <summary>
        /// Same selection as GetVideoBio, applied to the merchandise-video list: the newest
        /// Uploaded entry, or null.
        /// </summary>
        public async Task<Chunk> GetMerchandiseVideo()
        {
            try
            {
                var targetUri = $"api/Chunk/MerchandiseVideos";
                var request = new BufferedNetworkRequest<List<Chunk>>(targetUri, HttpMethod.Get, null);
                var result = await network.DoRequest<List<Chunk>>(request, NetworkBufferService.Priority.High);
                return result.OrderByDescending(c => c.Uploaded)
                    .FirstOrDefault();
            }
            catch (JsonReaderException jre)
            {
                logger.Error(jre, "Error getting merchandise video");
            } catch(InvalidOperationException ioe)
            {
                logger.Error(ioe, "Merch video not found");
            }
            return null;
        }

        /// <summary>
        /// Calls Upload(LocalChunk) unchanged, so the same "api/Chunk" endpoint and error handling
        /// apply; AddMerchandiseVideo does the same.
        /// </summary>
        public async Task AddVideoBio(LocalChunk newVideoBio)
        {
            await Upload(newVideoBio);
        }

        public async Task AddMerchandiseVideo(LocalChunk newMerchandiseVideo)
        {
            await Upload(newMerchandiseVideo);
        }

        /// <summary>
        /// Both JsonReaderException and InvalidOperationException are logged and produce null.
        /// </summary>
        public async Task<User> GetUser()
        {
            try
            {
                var targetUri = $"api/user";
                var request = new BufferedNetworkRequest<User>(targetUri, HttpMethod.Get, null);
                return await network.DoRequest<User>(request, NetworkBufferService.Priority.High);
            } catch (JsonReaderException jre)
            {
                logger.Error(jre, "Error getting current user profile");
            } catch(InvalidOperationException ioe)
            {
                logger.Error(ioe, "Error getting current user profile");
            }
            return null;
        }

        /// <summary>
        /// Sends the profile with POST, not PUT, to the same "api/user" path that GetUser reads;
        /// failures are logged and are not reported to the caller.
        /// </summary>
        public async Task UpdateUser(User user)
        {
            try
            {
                var targetUri = $"api/user";
                var json = JsonConvert.SerializeObject(user);
                var data = new StringContent(json, Encoding.UTF8, "application/json");
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Post, data);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
            }
            catch (JsonReaderException jre)
            {
                logger.Error(jre, "Error updating current user profile");
            }
            catch (InvalidOperationException ioe)
            {
                logger.Error(ioe, "Error updating current user profile");
            }
        }

        /// <summary>
        /// Reports whether the unpublish request succeeded instead of throwing.
        /// </summary>
        public async Task<bool> Unpublish(Guid projectId)
        {
            try
            {
                var targetUri = $"api/publish/unpublish/{projectId}";
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Put, null);
                await network.DoRequest(request, NetworkBufferService.Priority.High);
                // true only if the request's Awaitable task finished without a fault or
                // cancellation.
                return request.Awaitable.IsCompletedSuccessfully;
            }
            catch (InvalidOperationException ioe)
            {
                logger.Error(ioe, "Error unpublishing project");
            }

            return false;
        }

        /// <summary>
        /// Posts the property dictionary as a flat JSON object at Normal priority;
        /// InvalidOperationException is logged, so telemetry failures do not reach the caller.
        /// </summary>
        public async Task TrackEvent(Dictionary<string, string> properties)
        {
            try
            {
                var targetUri = $"api/telemetry/client";
                var json = JsonConvert.SerializeObject(properties);
                var data = new StringContent(json, Encoding.UTF8, "application/json");
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Post, data);
                await network.DoRequest(request, NetworkBufferService.Priority.Normal);
            }
            catch (InvalidOperationException ioe)
            {
                logger.Error(ioe, $"Error sending analytics data");
            }
        }

        /// <summary>
        /// Synchronous: the request is started but not awaited, so the method returns before it
        /// completes.
        /// </summary>
        public void Prepublish(Guid sessionId)
        {
            try
            {
                var targetUri = $"api/Session/{sessionId}/Prepublish";
                var request = new BufferedNetworkRequest(targetUri, HttpMethod.Put, null);
                // Faults from the request are logged only by this OnlyOnFaulted continuation; the
                // catch below covers only exceptions thrown while starting it.
                network.DoRequest(request, NetworkBufferService.Priority.Normal)
                    .ContinueWith((ex) => logger.Error(ex.Exception, ex.Exception.Message), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch(InvalidOperationException ioe)
            {
                logger.Error(ioe, $"Error pre-publishing session {sessionId}");
            }
            
        }
 
        /// <summary>
        /// With a usable path the image goes as part "Image"; with a blank path or a missing file,
        /// an empty multipart form is posted to the same endpoint.
        /// </summary>
        public async Task SetLogo(string imagePath)
        {
            try
            {
                var targetUri = $"api/User/Logo";
                using MultipartFormDataContent formData = new MultipartFormDataContent();
                if (!string.IsNullOrWhiteSpace(imagePath) && System.IO.File.Exists(imagePath))
                {
                    // The StreamContent owns the opened file stream, and disposing it at the end
                    // of this block also disposes the file stream.
                    using var stream = new StreamContent(File.OpenRead(imagePath));
                    formData.Add(stream, "Image", "Image");
                    var request = new BufferedNetworkRequest(targetUri, HttpMethod.Post, formData);
                    await network.DoRequest(request, NetworkBufferService.Priority.High);
                }
                else
                {
                    var request = new BufferedNetworkRequest(targetUri, HttpMethod.Post, formData);
                    await network.DoRequest(request, NetworkBufferService.Priority.High);
                }
                
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error uploading poster");
            }
        }

        /// <summary>
        /// Uses its own HttpClient with an absolute uri instead of NetworkBufferService, so no
        /// priority is applied and errors are not logged here.
        /// </summary>
        public async Task DownloadImage(string uri, string destPath)
        {
            var httpClient = new HttpClient();
       
            // The existing file has to be removed first, because FileMode.CreateNew below throws
            // if the file already exists.
            if (File.Exists(destPath))
            {
                File.Delete(destPath);
            }

            using (Stream stream = await httpClient.GetStreamAsync(uri))
            {
                try
                {
                    using (FileStream fileStream = new FileStream(destPath, FileMode.CreateNew))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }
                catch
                {
                    // A partly written logo would otherwise be taken as downloaded later.
                    File.Delete(destPath);
                    throw;
                }
            }
        }

        /// <summary>
        /// Posts the image as part "Image" to "api/Stripe/Merchandise"; with a blank path or a
        /// missing file, nothing is sent and the method returns normally.
        /// </summary>
        public async Task CreateMerchandise(string imagePath)
        {
            try
            {
                var targetUri = $"api/Stripe/Merchandise";
                using MultipartFormDataContent formData = new MultipartFormDataContent();
                if (!string.IsNullOrWhiteSpace(imagePath) && System.IO.File.Exists(imagePath))
                {
                    // The StreamContent owns the file stream, so both are disposed when this block
                    // ends.
                    using var stream = new StreamContent(File.OpenRead(imagePath));
                    formData.Add(stream, "Image", "Image");
                    var request = new BufferedNetworkRequest(targetUri, HttpMethod.Post, formData);
                    await network.DoRequest(request, NetworkBufferService.Priority.High);
                }
            }
            catch (JsonReaderException e)
            {
                logger.Error(e, "Error creating merchandise store");
            }
        }
    }
}
