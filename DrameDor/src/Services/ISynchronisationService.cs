/*
 * Declares shared selection state as paired getters and setters: the current user, the selected
 * project and session, and the last browsed directory. It also exposes the video sections being
 * edited.
 */
using System;
using System.Collections.ObjectModel;
using DrameDor.Controls;
using DrameDor.Models;

namespace DrameDor.Services
{
    public interface ISynchronisationService
    {
        /// <summary>
        /// Returns an ObservableCollection, so bound views are notified when items are added or
        /// removed.
        /// </summary>
        ObservableCollection<VideoSectionUIModel> GetVideoSectionsEditing();
        /// <summary>
        /// Takes both the session id and its project id in one call.
        /// </summary>
        void RecordingSessionStart(Guid sessionId, Guid projectId);
        Guid GetCurrentUserId();
        void SetCurrentUserId(Guid newGuid);
        System.IO.DirectoryInfo GetLastDirectoryBrowsed();
        void SetLastDirectoryBrowsed(System.IO.DirectoryInfo value);
        Guid GetSelectedProjectId();
        void SetSelectedProjectId(Guid value);
        Guid GetSelectedSessionId();
        void SetSelectedSessionId(Guid value);
    }
}
