/*
 * Publish/subscribe event with a bool payload; its meaning rests with publishers.
 */
using This.Events;

namespace DrameDor.Events
{
    public class ApplicationPageEvent : PubSubEvent<bool>
    {
    }
}
