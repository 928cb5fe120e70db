/*
 * Internal publish/subscribe event whose payload is a database Project entity.
 */
using This.Events;

namespace DrameDor.Events
{
    class ContentLoadedEvent : PubSubEvent<MainDBEntities.Models.Project>
    {
    }
}
