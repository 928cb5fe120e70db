/*
 * Declares the content service through which the app handles projects, sessions, chunks,
 * highlights, posters, the user, the video bio and merchandise videos. Much of it mirrors
 * IContentCachingService and IApiFileService. It adds UI wrapper getters, factories for new
 * projects and sessions, poster setting from bitmaps or paths, and logo and T-shirt handling.
 * Where a priority is optional, it defaults to Normal.
 */
using MainDBEntities.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DrameDor.Models;
using DrameDor.Services.DispatcherInterface;

namespace DrameDor.Services
{
    /// <summary>
    /// Service to manage user content from LocalDB or Store
    /// </summary>
    public interface IContentService
    {
        bool GetIsPublishing();
        string GetLocalSaveDirectory();
        string GetLogoPath();
        string GetTShirtPath();
        /// <summary>
        /// triggerEvent defaults to true, so callers must pass false explicitly to add a chunk
        /// without that path.
        /// </summary>
        void AddChunk(LocalChunk chunk, bool triggerEvent = true);
        /// <summary>
        /// Adding a video bio or merchandise video is synchronous. The matching Confirm members are
        /// asynchronous.
        /// </summary>
        void AddNewVideoBio(LocalChunk chunk);
        void AddNewMerchandiseVideo(LocalChunk chunk);
        /// <summary>
        /// Asynchronous here, whereas ClearAll on the caching service returns void.
        /// </summary>
        Task ClearAll();
        Task ConfirmNewVideoBio();
        Task ConfirmNewMerchandiseVideo();
        Task DeleteProject(Guid projectId);
        void DeleteSession(Guid sessionId);
        Task DownloadChunkFile(LocalChunk chunk);
        BitmapImage GetAvatar(User user);
        LocalChunk GetChunk(Guid chunkId);
        List<LocalChunk> GetChunks(Guid sessionId);
        Task<string> GetEmbedHtml(Guid projectId, NetworkBufferService.Priority priority);
        Task<List<VideoSectionUIModel>> GetHighlightSections(Guid sessionId);
        /// <summary>
        /// The priority argument may be omitted, in which case Normal is used.
        /// </summary>
        SessionUIWrapper GetLocalSessionUIWrapper(Guid sessionId, NetworkBufferService.Priority priority = NetworkBufferService.Priority.Normal);
        Project GetProject(Guid projectId);
        List<Project> GetProjects();
        PublishStatusEnum GetProjectStatus(Project project);
        ProjectUIWrapper GetProjectUIWrapper(Guid projectId, NetworkBufferService.Priority priority = NetworkBufferService.Priority.Normal);
        Session GetSession(Guid sessionId);
        Task<string> GetSessionPosterLocation(Guid sessionId, NetworkBufferService.Priority priority, CancellationToken cancellation = default);
        List<Session> GetSessions(Guid projectId);
        Task<UserUIWrapper> GetUser();
        /// <summary>
        /// preferSaved defaults to false, and the same holds for GetMerchandiseVideo.
        /// </summary>
        Task<LocalChunk> GetVideoBio(bool preferSaved = false);
        Task<LocalChunk> GetMerchandiseVideo(bool preferSaved = false);
        Task InitContent();
        /// <summary>
        /// Every parameter is optional, so NewProject() binds here. NewProject("x") binds to the
        /// string overload, since a string does not convert to Guid?. NewProject(null) converts to
        /// both Guid? and string and is ambiguous, so it does not compile.
        /// </summary>
        Project NewProject(Guid? guid = null, string name = null, string description = null);
        Project NewProject(string name);
        /// <summary>
        /// sessionId is optional and save defaults to true.
        /// </summary>
        Task<Session> NewSession(Guid projectId, Guid? sessionId = null, bool save = true);
        Task Publish(Project project);
        Task Redact(List<VideoSectionUIModel> redactions);
        Task RefreshChunkDuration(LocalChunk chunk);
        Task<Project> RefreshProjectState(Guid projectId);
        void Save(LocalChunk chunk);
        void Save(Project project);
        Task Save(Session session);
        void Save(VideoSectionUIModel section);
        /// <summary>
        /// Saves highlights as UI models for a session in one synchronous call, while the API
        /// service's SetHighlightSections takes VideoSection objects and is asynchronous.
        /// </summary>
        void SaveHighlightSections(Guid sessionId, List<VideoSectionUIModel> highlights);
        Task SendFeedback(string feedbackSubject, string feedbackText, Dictionary<string, string> files);
        /// <summary>
        /// Two overloads accept a poster either as an in-memory BitmapSource or as an image path.
        /// </summary>
        Task SetSessionPoster(BitmapSource image, Guid sessionId);
        Task SetSessionPoster(string imagePath, Guid sessionId);
        Task TrackSessionUploaded(Guid sessionId);
        void FinaliseSession(Guid sessionId);
        /// <summary>
        /// Takes a ProjectUIWrapper, whereas the API service's Unpublish takes a project Guid and
        /// returns a bool.
        /// </summary>
        Task Unpublish(ProjectUIWrapper project);
        Task UpdateUser(UserUIWrapper user);
        void SaveChanges();
        Task SetLogo(string logoPath);
        Task<BitmapImage> DownloadLogo();
        void SetMerchandiseLogo();
    }
}
