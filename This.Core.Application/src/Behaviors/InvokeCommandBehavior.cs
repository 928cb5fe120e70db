/*
 * Lets XAML run an ICommand when a chosen routed event is raised on a UIElement, using three
 * attached properties. Setting Event moves one shared handler from the old routed event to the new
 * one. When that event fires, the handler reads Command and CommandParameter from the sender at
 * that moment, so those two can be set or changed in any order. A RoutedCommand is executed with
 * the event source as its target, and any other command runs only when CanExecute returns true.
 */
using System.Windows;
using System.Windows.Input;

namespace This.Behaviors
{
    public static class InvokeCommandBehavior
    {
        /// <summary>
        /// One static delegate instance is shared by all elements, which lets RemoveHandler find
        /// exactly the delegate that AddHandler registered.
        /// </summary>
        private static readonly RoutedEventHandler executeCommandHandler = new RoutedEventHandler(ExecuteCommand);

        //Event.
        public static readonly DependencyProperty EventProperty = DependencyProperty
            .RegisterAttached("Event", typeof(RoutedEvent), typeof(InvokeCommandBehavior), new PropertyMetadata(OnEventChanged));

        //Command.
        public static readonly DependencyProperty CommandProperty = DependencyProperty
            .RegisterAttached("Command", typeof(ICommand), typeof(InvokeCommandBehavior), new PropertyMetadata(null));

        //Parameter.
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty
            .RegisterAttached("CommandParameter", typeof(object), typeof(InvokeCommandBehavior), new PropertyMetadata(null));

        public static ICommand GetCommand(UIElement element)
        {
            return (ICommand)element.GetValue(CommandProperty);
        }

        public static void SetCommand(UIElement element, ICommand command)
        {
            element.SetValue(CommandProperty, command);
        }

        public static object GetCommandParameter(UIElement element)
        {
            return element.GetValue(CommandParameterProperty);
        }

        public static void SetCommandParameter(UIElement element, object parameter)
        {
            element.SetValue(CommandParameterProperty, parameter);
        }

        #region Event member.

        public static RoutedEvent GetEvent(UIElement element)
        {
            return (RoutedEvent)element.GetValue(EventProperty);
        }

        public static void SetEvent(UIElement element, RoutedEvent ev)
        {
            element.SetValue(EventProperty, ev);
        }

        private static void OnEventChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Event only works on a UIElement, and setting it on any other DependencyObject makes
            // this cast throw InvalidCastException.
            UIElement element = (UIElement)d;

            //Will unhandle event.
            RoutedEvent oldEvent = e.OldValue as RoutedEvent;
            if (oldEvent != null)
            {
                // The old event is removed first, so each element has at most one subscription.
                // For example, changing Event from Click to MouseDoubleClick leaves only the
                // MouseDoubleClick handler.
                element.RemoveHandler(oldEvent, executeCommandHandler);
            }

            //Will handle event.
            RoutedEvent newEvent = e.NewValue as RoutedEvent;
            if (newEvent != null)
            {
                // The handler is registered without handledEventsToo, so the command doesn't run
                // if an earlier handler has already marked the event handled.
                element.AddHandler(newEvent, executeCommandHandler);
            }
        }

        //Event method.
        private static void ExecuteCommand(object sender, RoutedEventArgs routedEventArgs)
        {
            UIElement element = sender as UIElement;
            ICommand command = GetCommand(element);
            object commandParameter = GetCommandParameter(element);
            RoutedCommand routedCommand = command as RoutedCommand;

            // This code makes no CanExecute check for a RoutedCommand. It is executed from the
            // event's Source rather than from the element that holds the properties.
            if (routedCommand != null)
            {
                routedCommand.Execute(commandParameter, routedEventArgs.Source as IInputElement);
            }
            else if (command != null && command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
            }
        }

        #endregion
    }
}
