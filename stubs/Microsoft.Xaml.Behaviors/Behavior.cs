// Stand-in for Microsoft.Xaml.Behaviors.Behavior / Behavior<T> (package Microsoft.Xaml.Behaviors.Wpf,
// not served here): a behaviour attached to one element through Interaction.GetBehaviors.
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// A Freezable, so that it takes the element it is attached to as inheritance context and
    /// bindings set on it resolve against that element's DataContext.
    /// </summary>
    public abstract class Behavior : Animatable
    {
        internal DependencyObject Target { get; private set; }

        internal void Attach(DependencyObject target)
        {
            this.Target = target;
            this.OnAttached();
        }

        internal void Detach()
        {
            this.OnDetaching();
            this.Target = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(this.GetType());
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected T AssociatedObject
        {
            get { return (T)this.Target; }
        }
    }
}
