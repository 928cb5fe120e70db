/*
 * Internal publish/subscribe event whose payload is a HardwareChangedEventArgs instance.
 */
using This.Events;

namespace DrameDor.Events
{
    class HardwareChangedEvent : PubSubEvent<HardwareChangedEventArgs>
    {
    }
}
