namespace DrameDor.Models
{
    /// <summary>
    /// Describes the local publishing state of an object
    /// </summary>
    public enum PublishStatusEnum
    {
        /// <summary>
        /// Zero value for publish status, equals no publish status, placeholder for unset
        /// values for this enumeration
        /// </summary>
        None,

        /// <summary>
        /// Unpublished, never published before
        /// </summary>
        Unpublished,

        /// <summary>
        /// No content, no video sections so has no video
        /// </summary>
        Empty,

        /// <summary>
        /// Project is locally unchanged from published server version
        /// 
        /// This state (Published) remains true until a local edit, addition, deletion
        /// has been made.
        /// </summary>
        PublishedUnchanged,

        /// <summary>
        /// Local project edits exist that differ from server state
        /// </summary>
        PublishedChanged,

        /// <summary>
        /// Sessions are actively being uploaded to the server
        /// </summary>
        Publishing,

        /// <summary>
        /// Comes after Publishing; code that compares by order must account for this extra state.
        /// </summary>
        Updating,
    }
}
