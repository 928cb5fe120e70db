/*
 * Creates commands and keeps them in a command list, and builds WPF CommandBinding entries for a
 * list of bindings. The List<ICommand> overloads add a RelayCommand or DelegateCommand and return
 * it. The List<CommandBinding> overloads wire Executed and CanExecute handlers to the Run
 * extensions on the routed event args further down. Each of those calls its delegate and then sets
 * Handled, which stops the routed event from travelling further.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows;
using System.Windows.Input;
using This.Commands;

namespace This
{
    public static class CommandBindingExtensions
    {

        /// <summary>
        /// OfType skips every entry that is not a HeaderedCommand, so plain ICommand instances in
        /// the list are never notified. An empty list does nothing.
        /// </summary>
        public static void Invalidate(this List<ICommand> bindings)
        {
            foreach (HeaderedCommand command in bindings.OfType<HeaderedCommand>())
                    command.RaiseCanExecuteChanged();
        }


        /// <summary>
        /// Each List&lt;ICommand&gt; overload adds the new command to the list and also returns it.
        /// The caller can then expose it as a property while the list still holds it for
        /// Invalidate.
        /// </summary>
        public static ICommand Run(this List<ICommand> commands, string header, Action action)
        {
            RelayCommand relayCommand = new RelayCommand(header, action);
            commands.Add(relayCommand);
            return relayCommand;
        }

        public static ICommand Run(this List<ICommand> commands, Action action)
        {
            RelayCommand command = new RelayCommand(action);
            commands.Add(command);
            return command;
        }

        public static ICommand Run(this List<ICommand> commands, string header, Action action, Func<bool> canAction)
        {
            RelayCommand relayCommand = new RelayCommand(header, action, canAction);
            commands.Add(relayCommand);
            return relayCommand;
        }

        public static ICommand Run(this List<ICommand> commands, Action action, Func<bool> canAction)
        {
            RelayCommand command = new RelayCommand(action, canAction);
            commands.Add(command);
            return command;
        }

        public static ICommand Run<T>(this List<ICommand> commands, string header, Action<T> action)
        {
            RelayCommand<T> relayCommand = new RelayCommand<T>(header, action);
            commands.Add(relayCommand);
            return relayCommand;
        }


        /// <summary>
        /// Unlike the header overload above, this one builds a DelegateCommand&lt;T&gt; rather than
        /// a RelayCommand&lt;T&gt;.
        /// </summary>
        public static ICommand Run<T>(this List<ICommand> bindings, string header, Action<T> action, Predicate<T> canAction)
        {
            DelegateCommand<T> command = new DelegateCommand<T>(header, action, canAction);
            bindings.Add(command);
            return command;
        }

        /// <summary>
        /// Being generic over T lets the caller get back its own instance typed as its concrete
        /// class, not as ICommand.
        /// </summary>
        public static T Run<T>(this List<ICommand> commands, T command)
            where T : ICommand
        {
            commands.Add(command);
            return command;
        }

        /// <summary>
        /// CanExecute always reports true for this binding. The list is returned so that several
        /// Run calls can be chained.
        /// </summary>
        public static List<CommandBinding> Run(this List<CommandBinding> bindings, ICommand command, Action action)
        {
            bindings.Add(new CommandBinding(command, (s, a) => a.Run(action), (s, a) => a.Run(() => true)));
            return bindings;
        }

        public static List<CommandBinding> Run(this List<CommandBinding> bindings, ICommand command, Action action, Func<bool> canAction)
        {
            bindings.Add(new CommandBinding(command, (s, a) => a.Run(action), (s, a) => a.Run(canAction)));
            return bindings;
        }

        /// <summary>
        /// Each parameter factory is called again on every Executed and every CanExecute event. The
        /// value therefore reflects current state, and the command parameter carried by the routed
        /// event is ignored.
        /// </summary>
        public static List<CommandBinding> Run<T>(this List<CommandBinding> bindings, ICommand command, Action<T> action, Func<T, bool> canAction, Func<T> parameterAction)
        {
            bindings.Add(new CommandBinding(command, (s, a) => a.Run(action, parameterAction()), (s, a) => a.Run(canAction, parameterAction())));
            return bindings;
        }

        /// <summary>
        /// With no parameter factory, the value comes from the event args' Parameter through the
        /// Run&lt;T&gt; overloads that take only a delegate.
        /// </summary>
        public static List<CommandBinding> Run<T>(this List<CommandBinding> bindings, ICommand command, Action<T> action, Func<T, bool> canAction)
        {
            bindings.Add(new CommandBinding(command, (s, a) => a.Run(action), (s, a) => a.Run(canAction)));
            return bindings;
        }

        public static List<CommandBinding> Run<T1, T2>(this List<CommandBinding> bindings, ICommand command, Action<T1, T2> action, Func<T1, T2, bool> canAction, Func<T1> parameterAction1, Func<T2> parameterAction2)
        {
            bindings.Add(new CommandBinding(command, (s, a) => a.Run(action, parameterAction1(), parameterAction2()), (s, a) => a.Run(canAction, parameterAction1(), parameterAction2())));
            return bindings;
        }

        /// <summary>
        /// Handled is set only after the action returns, so an exception thrown by the action
        /// leaves the event unhandled.
        /// </summary>
        public static void Run(this ExecutedRoutedEventArgs handler, Action action)
        {
            action();
            handler.Handled = true;
        }

        public static void Run(this CanExecuteRoutedEventArgs handler, Func<bool> action)
        {
            handler.CanExecute = action();
            handler.Handled = true;
        }

        public static void Run<T>(this ExecutedRoutedEventArgs handler, Action<T> action, T parameter)
        {
            action(parameter);
            handler.Handled = true;
        }

        /// <summary>
        /// A null Parameter becomes default(T), which is 0 for int and null for a reference type. A
        /// non-null Parameter must cast directly to T. A boxed int with T as long, or the string
        /// "5" with T as int, throws InvalidCastException.
        /// </summary>
        public static void Run<T>(this ExecutedRoutedEventArgs handler, Action<T> action)
        {
            T parameter = default(T);

            if (handler.Parameter != null)
                parameter = (T)handler.Parameter;

            action(parameter);
            handler.Handled = true;
        }

        public static void Run<T>(this CanExecuteRoutedEventArgs handler, Func<T, bool> action, T parameter)
        {
            handler.CanExecute = action(parameter);
            handler.Handled = true;
        }

        /// <summary>
        /// The same parameter rule applies here: null gives default(T), and any other value is cast
        /// straight to T.
        /// </summary>
        public static void Run<T>(this CanExecuteRoutedEventArgs handler, Func<T, bool> action)
        {
            T parameter = default(T);
            if (handler.Parameter != null)
                parameter = (T)handler.Parameter;

            handler.CanExecute = action(parameter);
            handler.Handled = true;
        }

        public static void Run<T1, T2>(this ExecutedRoutedEventArgs handler, Action<T1, T2> action, T1 parameter1, T2 parameter2)
        {
            action(parameter1, parameter2);
            handler.Handled = true;
        }

        public static void Run<T1, T2>(this CanExecuteRoutedEventArgs handler, Func<T1, T2, bool> action, T1 parameter1, T2 parameter2)
        {
            handler.CanExecute = action(parameter1, parameter2);
            handler.Handled = true;
        }

    }
}
