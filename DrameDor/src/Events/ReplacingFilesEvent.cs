/*
 * Publish/subscribe event that carries one bool flag as its payload.
 */
using This.Events;

namespace DrameDor.Events
{
    public class ReplacingFilesEvent : PubSubEvent<bool>
    {
    }
}
