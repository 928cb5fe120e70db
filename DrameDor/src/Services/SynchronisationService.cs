/*
 * Holds app-wide selection state behind plain getters and setters: the selected project and
 * session, the current user, the last browsed directory and one shared collection of video
 * sections being edited. RecordingSessionStart sets the session and project together, and a
 * subscription to ProjectUpdatedEvent clears the selected project when that project is deleted.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using MainDBEntities.Models;
using This.Events;
using DrameDor.Events;
using DrameDor.Models;

namespace DrameDor.Services
{
    public class SynchronisationService : ISynchronisationService
    {
        private readonly IEventAggregator events;
        private Guid selectedProjectId;
        private Guid selectedSessionId;
        private Guid currentUserId;

        private readonly ObservableCollection<VideoSectionUIModel> videoSectionsEditing;
        public SynchronisationService(IEventAggregator eventAggregator)
        {
            events = eventAggregator;
            videoSectionsEditing = new ObservableCollection<VideoSectionUIModel>();
            events.GetEvent<ProjectUpdatedEvent>().Subscribe(OnProjectUpdated);
        }

        public Guid GetSelectedSessionId()
        {
            return selectedSessionId;
        }

        public void SetSelectedSessionId(Guid value)
        {
            selectedSessionId = value;
        }

        public Guid GetSelectedProjectId()
        {
            return selectedProjectId;
        }

        public void SetSelectedProjectId(Guid value)
        {
            selectedProjectId = value;
        }

        public ObservableCollection<VideoSectionUIModel> GetVideoSectionsEditing()
        {
            // Always returns the same instance, so every caller sees and changes one shared
            // collection.
            return videoSectionsEditing;
        }

        public UseCaseKeys GotoAfterRecording { get; private set; }

        private DirectoryInfo lastDirectoryBrowsed;

        public DirectoryInfo GetLastDirectoryBrowsed()
        {
            return lastDirectoryBrowsed;
        }

        public void SetLastDirectoryBrowsed(DirectoryInfo value)
        {
            lastDirectoryBrowsed = value;
        }

        public Guid GetCurrentUserId()
        {
            return currentUserId;
        }

        public void SetCurrentUserId(Guid newGuid)
        {
            currentUserId = newGuid;
        }

        public void RecordingSessionStart(Guid sessionId, Guid projectId)
        {
            SetSelectedSessionId(sessionId);
            SetSelectedProjectId(projectId);
        }

        /// <summary>
        /// Stops using any stale IDs
        /// </summary>
        /// <param name="update"></param>
        private void OnProjectUpdated(ProjectUpdatedEventArgs update)
        {
            if (update.UpdateType == UpdateType.Deleted)
            {
                // The deleted project is identified by its old value, or by the new one when the
                // old is missing; only the project id is reset, and the selected session id is
                // kept. If both values are null, Guid.Empty is compared, which only resets a
                // selection that is already empty.
                if (GetSelectedProjectId() == (update.OldValue?.ProjectId ?? update.NewValue?.ProjectId ?? Guid.Empty))
                {
                    SetSelectedProjectId(Guid.Empty);
                }
            }
        }
    }
}
