/*
 * Publish/subscribe event carrying one bool value to its subscribers.
 */
using This.Events;

namespace DrameDor.Events
{
    public class CaptureStoppedEvent : PubSubEvent<bool>
    {
    }
}
