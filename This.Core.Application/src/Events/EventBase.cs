using System;
using System.Collections.Generic;
using System.Linq;

namespace This.Events
{
    /// <summary>
    /// Holds the subscriptions of one event and publishes through their execution strategies.
    /// </summary>
    public abstract class EventBase
    {
        private readonly List<IEventSubscription> subscriptions = new List<IEventSubscription>();

        protected virtual SubscriptionToken InternalSubscribe(IEventSubscription eventSubscription)
        {
            // The token gets Unsubscribe as its action, so disposing it removes this subscription.
            eventSubscription.SubscriptionToken = new SubscriptionToken(this.Unsubscribe);
            lock (this.subscriptions)
                this.subscriptions.Add(eventSubscription);
            return eventSubscription.SubscriptionToken;
        }

        protected virtual void InternalPublish(params object[] arguments)
        {
            List<Action<object[]>> strategies;
            lock (this.subscriptions)
                strategies = this.subscriptions.Select(s => s.GetExecutionStrategy()).ToList();
            foreach (var strategy in strategies)
                strategy(arguments);
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (this.subscriptions)
                this.subscriptions.RemoveAll(s => s.SubscriptionToken.Equals(token));
        }
    }
}
