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
            return this.Subscribe(action, ThreadOption.PublisherThread, true);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            var actionReference = new DelegateReference(action, keepSubscriberReferenceAlive);
            return this.InternalSubscribe(new EventSubscription<TPayload>(actionReference, threadOption, this.SynchronizationContext));
        }

        public void Publish(TPayload payload)
        {
            this.InternalPublish(payload);
        }
    }
}
