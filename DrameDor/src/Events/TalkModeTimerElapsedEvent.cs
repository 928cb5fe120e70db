/*
 * Publish/subscribe event whose object payload carries no fixed type.
 */
using This.Events;

namespace DrameDor.Events
{
    public class TalkModeTimerElapsedEvent : PubSubEvent<object>
    {
    }
}
