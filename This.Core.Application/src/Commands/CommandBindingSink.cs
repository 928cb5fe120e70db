/*
 * Lets any UIElement receive a collection of CommandBinding objects through one attached property,
 * so bindings can be assigned from markup or a style setter instead of code. When the property
 * changes, the change callback removes each binding of the old collection from the element's own
 * CommandBindings and then adds each binding of the new one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace This.Commands
{
    /// <summary>
    /// Global way of registering command handlers.
    /// </summary>
    public class CommandBindingSink
    {
        public static readonly DependencyProperty CommandBindingsProperty =
            DependencyProperty.RegisterAttached(
            "CommandBindings",
            typeof(IEnumerable<CommandBinding>),
            typeof(CommandBindingSink),
            new FrameworkPropertyMetadata(null, OnCommandBindingsChanged));


        public static IEnumerable<CommandBinding> GetCommandBindings(DependencyObject obj)
        {
            return (IEnumerable<CommandBinding>)obj.GetValue(CommandBindingsProperty);
        }

        public static void SetCommandBindings(DependencyObject obj, IEnumerable<CommandBinding> value)
        {
            obj.SetValue(CommandBindingsProperty, value);
        }


        private static void OnCommandBindingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Attaching the property to a DependencyObject that is not a UIElement makes this cast
            // throw InvalidCastException.
            var uiElement = (UIElement)d;
            // A null old value fails the pattern match, so the first assignment skips removal.
            if (e.OldValue is IEnumerable<CommandBinding> oldValue)
            {
                // Remove old bindings from the CommandBindings collection
                foreach (var cb in oldValue)
                    uiElement.CommandBindings.Remove(cb);
            }
            // Setting the property to null only removes the old bindings and adds none.
            if (e.NewValue is IEnumerable<CommandBinding> newValue)
            {
                // Add new bindings from the CommandBindings collection
                foreach (var cb in newValue)
                    uiElement.CommandBindings.Add(cb);
            }
        }
    }
}
