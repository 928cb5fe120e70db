using System;
using This.Resources;

namespace This.Events
{
    /// <summary>
    /// Calls the referenced <see cref="Action{TPayload}"/> on the publisher's thread.
    /// </summary>
    public class EventSubscription<TPayload> : IEventSubscription
    {
        private readonly IDelegateReference actionReference;

        public EventSubscription(IDelegateReference actionReference)
        {
            // A null reference, or a target that is not an Action<TPayload>, is rejected here
            // rather than at publish.
            if (!(actionReference?.Target is Action<TPayload>))
                throw new ArgumentException(Strings.InvalidDelegateRerefenceTypeException, nameof(actionReference));
            this.actionReference = actionReference;
        }

        public SubscriptionToken SubscriptionToken { get; set; }

        public Action<object[]> GetExecutionStrategy()
        {
            var action = (Action<TPayload>)this.actionReference.Target;
            // Only the first argument is used; a payload of another type throws
            // InvalidCastException, an empty array IndexOutOfRangeException.
            return arguments => action((TPayload)arguments[0]);
        }
    }
}
