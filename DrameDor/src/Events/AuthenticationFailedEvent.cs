/*
 * Publish/subscribe event with an untyped object payload, which may be null.
 */
using This.Events;

namespace DrameDor.Events
{
    public class AuthenticationFailedEvent : PubSubEvent<object>
    {
    }
}
