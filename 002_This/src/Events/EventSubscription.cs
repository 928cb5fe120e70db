using System;
using System.Threading;
using System.Threading.Tasks;
using This.Resources;

namespace This.Events
{
    /// <summary>
    /// Calls the referenced <see cref="Action{TPayload}"/> on the thread its
    /// <see cref="ThreadOption"/> names.
    /// </summary>
    public class EventSubscription<TPayload> : IEventSubscription
    {
        private readonly IDelegateReference actionReference;
        private readonly ThreadOption threadOption;
        private readonly SynchronizationContext synchronizationContext;

        public EventSubscription(IDelegateReference actionReference, ThreadOption threadOption, SynchronizationContext synchronizationContext)
        {
            if (!(actionReference?.Target is Action<TPayload>))
                throw new ArgumentException(Strings.InvalidDelegateRerefenceTypeException, nameof(actionReference));
            if (threadOption == ThreadOption.UIThread && synchronizationContext == null)
                throw new InvalidOperationException(Strings.EventAggregatorNotConstructedOnUIThread);
            this.actionReference = actionReference;
            this.threadOption = threadOption;
            this.synchronizationContext = synchronizationContext;
        }

        public SubscriptionToken SubscriptionToken { get; set; }

        public Action<object[]> GetExecutionStrategy()
        {
            var action = (Action<TPayload>)this.actionReference.Target;
            if (action == null)
                return null;
            return arguments =>
            {
                var payload = (TPayload)arguments[0];
                switch (this.threadOption)
                {
                    case ThreadOption.UIThread:
                        this.synchronizationContext.Post(_ => action(payload), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => action(payload));
                        break;
                    default:
                        action(payload);
                        break;
                }
            };
        }
    }
}
