using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace This.Events
{
    /// <summary>
    /// Holds the subscriptions of one event and publishes through their execution strategies.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<IEventSubscription> subscriptions = new List<IEventSubscription>();

        /// <summary>
        /// The context that <see cref="ThreadOption.UIThread"/> subscriptions post to; set by the
        /// <see cref="EventAggregator"/> that creates the event.
        /// </summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        protected virtual SubscriptionToken InternalSubscribe(IEventSubscription eventSubscription)
        {
            eventSubscription.SubscriptionToken = new SubscriptionToken(this.Unsubscribe);
            lock (this.subscriptions)
                this.subscriptions.Add(eventSubscription);
            return eventSubscription.SubscriptionToken;
        }

        protected virtual void InternalPublish(params object[] arguments)
        {
            var strategies = new List<Action<object[]>>();
            lock (this.subscriptions)
            {
                foreach (var subscription in this.subscriptions.ToList())
                {
                    // A subscription without a strategy has lost its subscriber and is dropped.
                    var strategy = subscription.GetExecutionStrategy();
                    if (strategy == null)
                        this.subscriptions.Remove(subscription);
                    else
                        strategies.Add(strategy);
                }
            }
            foreach (var strategy in strategies)
                strategy(arguments);
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (this.subscriptions)
                this.subscriptions.RemoveAll(s => s.SubscriptionToken.Equals(token));
        }

        public virtual bool Contains(SubscriptionToken token)
        {
            lock (this.subscriptions)
                return this.subscriptions.Any(s => s.SubscriptionToken.Equals(token));
        }
    }
}
