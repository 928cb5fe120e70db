/*
 * Publish/subscribe event whose payload is a single Guid value.
 */
using System;
using This.Events;

namespace DrameDor.Events
{
    public class SessionSelectionChangedEvent : PubSubEvent<Guid>
    {
    }
}
