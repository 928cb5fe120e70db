using System;

namespace This.Events
{
    /// <summary>
    /// Identifies a subscription; disposing it removes the subscription from its event.
    /// </summary>
    public class SubscriptionToken : IEquatable<SubscriptionToken>, IDisposable
    {
        /// <summary>
        /// Equality rests on this Guid alone, so tokens match only when they are the same
        /// subscription's.
        /// </summary>
        private readonly Guid token = Guid.NewGuid();
        private Action<SubscriptionToken> unsubscribeAction;

        public SubscriptionToken(Action<SubscriptionToken> unsubscribeAction)
        {
            this.unsubscribeAction = unsubscribeAction;
        }

        public bool Equals(SubscriptionToken other)
        {
            return other != null && this.token == other.token;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as SubscriptionToken);
        }

        public override int GetHashCode()
        {
            return this.token.GetHashCode();
        }

        /// <summary>
        /// Safe to dispose twice: the action is cleared after the first call, so later calls do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            this.unsubscribeAction?.Invoke(this);
            this.unsubscribeAction = null;
        }
    }
}
