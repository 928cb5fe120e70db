/*
 * Holds a set of pending changes: chunks, sessions, projects, video sections keyed by Guid, and
 * the Guids of deleted items. The constructor stores each collection as given, so later edits to a
 * list passed in show through here.
 */
using MainDBEntities.Models;
using System;
using System.Collections.Generic;

namespace DrameDor.Models
{
	public class SavedChangesJsonObject
	{
		public SavedChangesJsonObject(List<LocalChunk> Chunks, List<Session> Sessions, List<Project> Projects, Dictionary<Guid, List<VideoSectionUIModel>> VideoSections, List<Guid> deleted)
		{
			this.Chunks = Chunks;
			this.Sessions = Sessions;
			this.Projects = Projects;
			this.VideoSections = VideoSections;
			Deleted = deleted;
		}

		public List<LocalChunk> Chunks { get; set; }
		public List<Session> Sessions { get; set; }
		public List<Project> Projects { get; set; }
		public Dictionary<Guid, List<VideoSectionUIModel>> VideoSections { get; set; }
		public List<Guid> Deleted { get; set; }
	}
}
