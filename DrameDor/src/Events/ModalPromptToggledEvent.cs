using This.Events;

namespace DrameDor.Events
{
    /// <summary>
    /// Event fired when the Modal becomes active or inactive.
    /// </summary>
    public class ModalPromptToggledEvent : PubSubEvent<bool>
    {       
    }
}
