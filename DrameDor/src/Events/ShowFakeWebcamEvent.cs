/*
 * Publish/subscribe event that passes one bool to its subscribers.
 */
using This.Events;

namespace DrameDor.Events
{
    public class ShowFakeWebcamEvent : PubSubEvent<bool>
    {
    }
}
