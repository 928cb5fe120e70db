using System;

namespace This.Events
{
    /// <summary>
    /// Defines the basic functionality of an event subscription.
    /// </summary>
    public interface IEventSubscription
    {
        /// <summary>
        /// Settable so the token can be assigned after the subscription is created.
        /// </summary>
        SubscriptionToken SubscriptionToken { get; set; }

        /// <summary>
        /// Retrieves the <see cref="Action{T}"/> associated with the subscription.
        /// </summary>
        /// <returns>The <see cref="Action{T}"/> associated with the subscription.</returns>
        Action<object[]> GetExecutionStrategy();
    }
}
