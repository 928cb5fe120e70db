/*
 * Publish/subscribe event whose bool payload is chosen by its publisher.
 */
using This.Events;

namespace DrameDor.Events
{
    public class CaptureStartedEvent : PubSubEvent<bool>
    {
    }
}
