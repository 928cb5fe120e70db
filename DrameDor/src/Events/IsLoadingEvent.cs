using This.Events;

namespace DrameDor.Events
{
    /// <summary>
    /// Used to tell subscribers to indicate that something is loading.
    /// </summary>
    public class IsLoadingEvent : PubSubEvent<bool>
    {
    }
}
