/*
 * Declares the server-facing operations for user content. These fetch, upload, update and delete
 * projects, sessions and chunks, and also handle posters, highlights, redactions, logos,
 * merchandise, the user profile, feedback and event tracking. Every member except Prepublish
 * returns a Task. Some reads take a NetworkBufferService.Priority to rank their request.
 */
using MainDBEntities.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrameDor.Models;

namespace DrameDor.Services
{
    /// <summary>
    /// Service to exchange user content and files with the server
    /// </summary>
    public interface IApiFileService
    {
        Task AddVideoBio(LocalChunk newVideoBio);
        Task DeleteChunk(Guid chunkId);
        Task DeleteProject(Guid projectId);
        Task DeleteSession(Guid sessionId);
        Task DownloadChunkVideo(LocalChunk chunk);
        Task<Chunk> GetChunk(Guid chunkId);
        Task<List<Chunk>> GetChunkList(Guid sessionId);
        /// <summary>
        /// Priority is required here, unlike the optional priority on the matching content service
        /// methods.
        /// </summary>
        Task<string> GetEmbedHtml(Guid projectId, NetworkBufferService.Priority priority);
        Task<List<VideoSection>> GetHighlightSections(Guid sessionId);
        /// <summary>
        /// Returns a bool instead of image data. The CancelAndReturnIfNotNull delegate and the
        /// CancellationToken are optional, so callers may omit both.
        /// </summary>
        Task<bool> GetPoster(string imagePath, Guid sessionId, NetworkBufferService.Priority priority, Func<object> CancelAndReturnIfNotNull = null, CancellationToken cancellation = default);
        Task<Project> GetProject(Guid projectId);
        Task<List<Project>> GetProjectList();
        Task<Session> GetSession(Guid sessionId);
        Task<List<Session>> GetSessions(Guid projectId);
        Task<User> GetUser();
        Task<JArray> GetUserContent();
        Task<Chunk> GetVideoBio();
        Task<Chunk> GetMerchandiseVideo();
        Task Publish(Project project);
        Task Redact(List<VideoSectionUIModel> redactions);
        Task<string> SendFeedback(string feedbackSubject, string feedbackText, Dictionary<string, string> files);
        Task SetHighlightSections(Guid sessionId, List<VideoSection> videoSections);
        Task SetPoster(string imagePath, Guid sessionId);
        Task TrackEvent(Dictionary<string, string> properties);
        Task<bool> Unpublish(Guid projectId);
        /// <summary>
        /// The Update overloads are picked at compile time by argument type: Chunk, Project or
        /// Session.
        /// </summary>
        Task Update(Chunk chunk);
        Task Update(Project project);
        Task Update(Session session);
        Task UpdateUser(User user);
        /// <summary>
        /// The Upload overloads take a LocalChunk, not a server Chunk, alongside Project and
        /// Session.
        /// </summary>
        Task Upload(LocalChunk chunk);
        Task Upload(Project project);
        Task Upload(Session session);
        /// <summary>
        /// Prepublish is the only synchronous member, so there is nothing to await.
        /// </summary>
        void Prepublish(Guid sessionId);
        Task SetLogo(string logoPath);
        Task DownloadImage(string uri, string destPath);
        Task CreateMerchandise(string imagePath);
    }
}
