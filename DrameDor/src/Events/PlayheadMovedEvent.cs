/*
 * Publish/subscribe event whose payload is a TimeSpan position value.
 */
using System;
using This.Events;

namespace DrameDor.Events
{
    public class PlayheadMovedEvent : PubSubEvent<TimeSpan>
    {
    }
}
