/*
 * Publish/subscribe event whose payload is one string value.
 */
using This.Events;

namespace DrameDor.Events
{
    public class LoggedInEvent : PubSubEvent<string>
    {
    }
}
