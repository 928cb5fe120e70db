/*
 * Publish/subscribe event whose payload is a single string value.
 */
using This.Events;

namespace DrameDor.Events
{
    public class TooltipEvent : PubSubEvent<string>
    {
    }
}
