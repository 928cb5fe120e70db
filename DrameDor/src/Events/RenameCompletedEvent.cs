/*
 * Publish/subscribe event whose payload is a single string.
 */
using This.Events;

namespace DrameDor.Events
{
    public class RenameCompletedEvent : PubSubEvent<string>
    {
    }
}
