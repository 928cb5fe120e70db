using System;
using System.Collections.Generic;

namespace This.Events
{
    /// <summary>
    /// Hands out one instance per event type.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        /// <summary>
        /// The first call per type creates the event with new(); later calls return it. The lock
        /// keeps two threads from creating two instances.
        /// </summary>
        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (this.events)
            {
                EventBase existing;
                if (!this.events.TryGetValue(typeof(TEventType), out existing))
                {
                    existing = new TEventType();
                    this.events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }
}
