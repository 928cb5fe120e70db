/*
 * Publish/subscribe event whose payload is a single bool flag.
 */
using This.Events;

namespace DrameDor.Events
{
    public class CanSaveVideoBioEvent : PubSubEvent<bool>
    {
    }
}
