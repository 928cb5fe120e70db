/*
 * Publish/subscribe event with an object payload that subscribers may ignore.
 */
using This.Events;

namespace DrameDor.Events
{
    public class DoSaveVideoBioEvent : PubSubEvent<object>
    {
    }
}
