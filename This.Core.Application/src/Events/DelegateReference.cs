using System;

namespace This.Events
{
    /// <summary>
    /// Holds a delegate strongly, so that lambdas keep working while the event lives.
    /// </summary>
    public class DelegateReference : IDelegateReference
    {
        public DelegateReference(Delegate @delegate)
        {
            this.Target = @delegate ?? throw new ArgumentNullException(nameof(@delegate));
        }

        public Delegate Target { get; }
    }
}
