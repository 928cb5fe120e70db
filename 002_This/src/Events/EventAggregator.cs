using System;
using System.Collections.Generic;
using System.Threading;

namespace This.Events
{
    /// <summary>
    /// Hands out one instance per event type. <see cref="ThreadOption.UIThread"/> subscriptions
    /// post to the <see cref="SynchronizationContext"/> current when the aggregator is built.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (this.events)
            {
                EventBase existing;
                if (!this.events.TryGetValue(typeof(TEventType), out existing))
                {
                    existing = new TEventType { SynchronizationContext = this.synchronizationContext };
                    this.events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }
}
