using System;
using System.Reflection;

namespace This.Events
{
    /// <summary>
    /// Holds a delegate strongly, or only weakly through its target so that the subscriber can be
    /// collected.
    /// </summary>
    public class DelegateReference : IDelegateReference
    {
        private readonly Delegate strongDelegate;
        private readonly WeakReference weakTarget;
        private readonly MethodInfo method;
        private readonly Type delegateType;

        public DelegateReference(Delegate @delegate, bool keepReferenceAlive)
        {
            if (@delegate == null)
                throw new ArgumentNullException(nameof(@delegate));
            if (keepReferenceAlive || @delegate.Target == null)
                this.strongDelegate = @delegate;
            else
            {
                this.weakTarget = new WeakReference(@delegate.Target);
                this.method = @delegate.Method;
                this.delegateType = @delegate.GetType();
            }
        }

        public Delegate Target
        {
            get
            {
                if (this.strongDelegate != null)
                    return this.strongDelegate;
                object target = this.weakTarget.Target;
                return target == null ? null : Delegate.CreateDelegate(this.delegateType, target, this.method);
            }
        }
    }
}
