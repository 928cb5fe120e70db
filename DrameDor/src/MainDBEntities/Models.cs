using System;

namespace MainDBEntities.Models
{
    /// <summary>
    /// The backend's entities as the API sends and takes them in JSON.
    /// </summary>
    public class Project
    {
        /// <summary>
        /// Property names are the JSON keys the API sends and takes, so renaming one breaks that
        /// mapping.
        /// </summary>
        public Guid ProjectId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsPublished { get; set; }
        public string PublishedId { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime Uploaded { get; set; }
        public Guid OwnerId { get; set; }
    }

    public class Session
    {
        public Guid SessionId { get; set; }
        public Guid ProjectId { get; set; }
        public string Title { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime Uploaded { get; set; }
        public int Index { get; set; }
        public bool IsAudioOnly { get; set; }
        public bool IsChangedSinceLastPublished { get; set; }
        public bool IsExternalUpload { get; set; }
        public bool UserClaimsCopyright { get; set; }
        /// <summary>
        /// Seconds, unlike Chunk.Duration and the VideoSection times, which are milliseconds: 90
        /// here matches a Duration of 90000.
        /// </summary>
        public int OriginalResearchDurationSeconds { get; set; }
        public string Poster { get; set; }
        public string PublishedStreamUrl { get; set; }
    }

    public class Chunk
    {
        public Guid ChunkId { get; set; }
        public Guid SessionId { get; set; }
        public int SegmentIndex { get; set; }
        public int ChunkIndex { get; set; }
        public bool IsHighlight { get; set; }
        /// <summary>
        /// Length in milliseconds; null until it is known.
        /// </summary>
        public int? Duration { get; set; }
        public double UndercrankRatio { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A DrameDor.Models.ChunkTypeEnum value.
        /// </summary>
        public int ChunkType { get; set; }
        public DateTime Uploaded { get; set; }
    }

    public class User
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string DescriptionText { get; set; }
        public string SocialAccount1 { get; set; }
        public string SocialAccount2 { get; set; }
        public string SocialAccount3 { get; set; }
        public string LogoUrl { get; set; }
        public string MerchandiseLink1 { get; set; }
        public string MerchandiseLink2 { get; set; }
        public bool EnableMerchandiseScreen { get; set; }
    }

    public class VideoSection
    {
        public Guid VideoSectionId { get; set; }
        public Guid SessionId { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Start and end in milliseconds on the session's timeline.
        /// </summary>
        public int StartTime { get; set; }
        /// <summary>
        /// Also milliseconds: a section of 1.5 s starting 2 s in has StartTime 2000 and EndTime
        /// 3500.
        /// </summary>
        public int EndTime { get; set; }
    }

    public class Feedback
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Version { get; set; }
    }
}
