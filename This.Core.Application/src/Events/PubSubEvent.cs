using System;

namespace This.Events
{
    /// <summary>
    /// An event with a payload of type <typeparamref name="TPayload"/>.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        /// <summary>
        /// Subscribes on the publisher's thread and keeps the subscriber alive, so that lambdas
        /// keep working while the event lives.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return this.InternalSubscribe(new EventSubscription<TPayload>(new DelegateReference(action)));
        }

        public void Publish(TPayload payload)
        {
            this.InternalPublish(payload);
        }
    }
}
