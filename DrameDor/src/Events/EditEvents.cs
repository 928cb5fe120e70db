using This.Events;

namespace DrameDor.Events
{
    /// <summary>
    /// Event to select a toggle in the editing sidebar
    /// </summary>
    public class EditToggleStateChangedEvent : PubSubEvent<EditState>
    {
        
    }

    /// <summary>
    /// Editing state
    /// </summary>
    public enum EditState
    {
        /// <summary>
        /// Same members as VideoSectionListMode, kept separate for the editing sidebar toggle.
        /// </summary>
        Playback,
        Redact,
        Highlight
    }
}
