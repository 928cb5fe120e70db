using MainDBEntities.Models;
using This.Events;
using System;
using System.ComponentModel;
using DrameDor.Models;
using DrameDor.Services;

namespace DrameDor.Events {
    /// <summary>
    /// Change event that has first been updated on server
    /// </summary>
    [Description("Content.Updated")]
    public class ContentUpdatedEvent : PubSubEvent<ContentUpdatedSummary>
    {
        
    }

    /// <summary>
    /// Change event that describes a change in content that will be published to server
    /// </summary>
    [Description("Content.Prepublish")]
    public class ContentPrepublishEvent : PubSubEvent<ContentPrepublishSummary>
    {
        
    }

    /// <summary>
    /// Summary of changes to content that later may be synchronised to server
    /// </summary>
    public class ContentPrepublishSummary
    {
        /// <summary>
        /// Identifies the session whose content changed; the event carries only this id and the
        /// kind of change, not the data itself.
        /// </summary>
        public Guid SessionId { get; set; }
        public UpdateType UpdateType { get; set; }
        /// <summary>
        /// Formats as "UpdateType SessionId", for example "Changed 3f2a...", which is useful in log
        /// output.
        /// </summary>
        public override string ToString()
        {
            return $"{UpdateType} {SessionId}";
        }
    }

    /// <summary>
    /// Summary of changes to content that have been successfully uploaded to server
    /// </summary>
    public class ContentUpdatedSummary
    {
        public Guid SessionId { get; set; }
        public UpdateType UpdateType { get; set; }
    }

    /// <summary>
    /// Public publish status change event
    /// </summary>
    public class PublishStatusChangedEvent : PubSubEvent<PublishStatusChangedEventSummary>
    {

    }

    /// <summary>
    /// Summary of the outcomes of a content change
    /// </summary>
    public class PublishStatusChangedEventSummary
    {
        /// <summary>
        /// Holds either a session or a project id, and IsProject tells which; null means the kind
        /// is not stated.
        /// </summary>
        public Guid SessionOrProjectId { get; set; }
        public bool? IsProject { get; set; }
    }

    /// <summary>
    /// The type of an update
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// Order and names are shared by the prepublish and updated events, so both describe a
        /// change with the same value.
        /// </summary>
        Changed,
        Published,
        Deleted,
        ContentDeleted,
        Created,
        Redownload
    }
}
