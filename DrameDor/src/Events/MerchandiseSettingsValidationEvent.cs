/*
 * Publish/subscribe event passing a bool result to every subscriber.
 */
using This.Events;

namespace DrameDor.Events
{
    public class MerchandiseSettingsValidationEvent : PubSubEvent<bool>
    {
    }
}
