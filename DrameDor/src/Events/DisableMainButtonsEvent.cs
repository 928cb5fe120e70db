/*
 * Publish/subscribe event that hands subscribers one bool flag.
 */
using This.Events;

namespace DrameDor.Events
{
    public class DisableMainButtonsEvent : PubSubEvent<bool>
    {
    }
}
