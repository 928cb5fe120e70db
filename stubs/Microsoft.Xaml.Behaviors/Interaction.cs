// Stand-in for Microsoft.Xaml.Behaviors.Interaction and BehaviorCollection (package
// Microsoft.Xaml.Behaviors.Wpf, not served here): the behaviours attached to an element.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("Behaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(obj);
                // Held as a property value, the collection and its behaviours get the element as
                // inheritance context.
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }

    /// <summary>
    /// Attaches each added behaviour to the owner element and detaches each removed one.
    /// </summary>
    public class BehaviorCollection : FreezableCollection<Behavior>
    {
        private readonly DependencyObject owner;
        private readonly List<Behavior> attached = new List<Behavior>();

        internal BehaviorCollection(DependencyObject owner)
        {
            this.owner = owner;
            ((INotifyCollectionChanged)this).CollectionChanged += this.OnCollectionChanged;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var behavior in this.attached.Except(this).ToList())
            {
                this.attached.Remove(behavior);
                behavior.Detach();
            }
            foreach (var behavior in this.Except(this.attached).ToList())
            {
                this.attached.Add(behavior);
                behavior.Attach(this.owner);
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BehaviorCollection(this.owner);
        }
    }
}
