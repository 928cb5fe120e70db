/*
 * Publish/subscribe event whose single payload is a bool value.
 */
using This.Events;

namespace DrameDor.Events
{
    public class IsPublishingChangedEvent : PubSubEvent<bool>
    {
    }
}
