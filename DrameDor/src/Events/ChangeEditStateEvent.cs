/*
 * Publish/subscribe event whose payload is an EditState value.
 */
using This.Events;

namespace DrameDor.Events
{
    public class ChangeEditStateEvent : PubSubEvent<EditState>
    {
    }
}
