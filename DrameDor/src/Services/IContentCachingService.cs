/*
 * Declares the local cache of projects, sessions, chunks and video sections. Synchronous getters
 * return cached data. Task-returning members download files, refresh from server state, publish,
 * or delete projects. Save has one overload per content type.
 */
using MainDBEntities.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrameDor.Models;

namespace DrameDor.Services
{
    public interface IContentCachingService
    {
        /// <summary>
        /// Unlike GetIsProjectPublishing, this takes no project id.
        /// </summary>
        bool GetIsPublishing();
        void ClearAll();
        void ClearVideoSections(Guid sessionId);
        Task ContentUpdated(Guid sessionId);
        Task DeleteProject(Guid projectId);
        void DeleteSession(Guid sessionId);
        Task DownloadChunkFile(LocalChunk chunk);
        LocalChunk GetChunk(Guid chunkId);
        /// <summary>
        /// Takes a server Chunk, not a LocalChunk, and returns a path string.
        /// </summary>
        string GetChunkLocalPath(Chunk chunk);
        List<LocalChunk> GetChunks(Guid sessionId);
        Task GetContentForUser();
        bool GetIsProjectPublishing(Guid project);
        Project GetProject(Guid projectId);
        List<Project> GetProjects();
        string GetLocalSaveDirectory();
        PublishStatusEnum GetProjectStatus(Project project);
        Session GetSession(Guid sessionId);
        List<Session> GetSessions(Guid projectId);
        Task<List<VideoSectionUIModel>> GetVideoSections(Guid sessionId);
        Task Publish(Guid projectId);
        Task RedownloadChunks(Guid sessionId);
        Task<LocalChunk> RefreshChunkDuration(LocalChunk chunk);
        Task<Project> RefreshProjectFromServerState(Guid projectId);
        Task<Session> RefreshSessionFromServerState(Guid sessionId);
        /// <summary>
        /// init defaults to false and upload to true, so a plain Save(chunk) call passes upload as
        /// true.
        /// </summary>
        void Save(LocalChunk localChunk, bool init = false, bool upload = true);
        void Save(Project project);
        /// <summary>
        /// Of the Save overloads, only the Session one is asynchronous and must be awaited.
        /// </summary>
        Task Save(Session session);
        void Save(VideoSectionUIModel videoSection);
        void SaveChanges();
        void FinaliseSession(Guid sessionId);
    }
}
