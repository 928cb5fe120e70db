/*
 * Command like DelegateCommand<T>, but its CanExecuteChanged is routed to WPF's
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own after input and focus
 * changes. The non-generic RelayCommand wraps parameterless delegates in lambdas that ignore the
 * parameter, keeping one code path for both forms.
 */
using System;
using System.Windows.Input;

namespace This.Commands
{
    public class RelayCommand<T> : HeaderedCommand
    {
        private readonly Predicate<T> canExecuteMethod;

        private readonly Action<T> executeMethod;

        /// <summary>
        /// Uses an empty string as header, where DelegateCommand uses null.
        /// </summary>
        public RelayCommand(Action<T> executeMethod)
            : this(String.Empty, executeMethod, null)
        {
        }

        public RelayCommand(string header, Action<T> executeMethod)
            : this(header, executeMethod, null)
        {
        }

        public RelayCommand(Action<T> executeMethod, Predicate<T> canExecuteMethod)
            : this(String.Empty, executeMethod, canExecuteMethod)
        {
        }

        public RelayCommand(string header, Action<T> executeMethod, Predicate<T> canExecuteMethod)
            : base(header)
        {
            if (executeMethod == null)
                throw new ArgumentNullException("executeMethod");
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }
        
        /// <summary>
        /// Subscribers are forwarded to RequerySuggested only when a predicate exists; without one
        /// CanExecute is always true, so the handler is not stored anywhere.
        /// </summary>
        public override event EventHandler CanExecuteChanged
        {
            add
            {
                if (canExecuteMethod != null)
                    CommandManager.RequerySuggested += value;
            }
            remove
            {
                if (canExecuteMethod != null)
                    CommandManager.RequerySuggested -= value;
            }
        }

        protected override void OnExecute(object parameter)
        {
            executeMethod((T)parameter);
        }

        protected override bool OnCanExecute(object parameter)
        {
            return
                canExecuteMethod == null ||
                canExecuteMethod((T)parameter);
        }

        /// <summary>
        /// Ignores e and asks CommandManager to raise RequerySuggested, which re-queries every
        /// subscribed command, not only this one; subscribers go through the overridden event, not
        /// the base event field.
        /// </summary>
        public void RaiseCanExecuteChanged(EventArgs e)
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The parameterless form that CommandBindingExtensions.Run builds; it ignores the command
    /// parameter.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action executeMethod)
            : this(String.Empty, executeMethod, null)
        {
        }

        public RelayCommand(string header, Action executeMethod)
            : this(header, executeMethod, null)
        {
        }

        public RelayCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : this(String.Empty, executeMethod, canExecuteMethod)
        {
        }

        /// <summary>
        /// A null executeMethod becomes a null Action&lt;object&gt;, so the base constructor still
        /// throws ArgumentNullException for it.
        /// </summary>
        public RelayCommand(string header, Action executeMethod, Func<bool> canExecuteMethod)
            : base(header,
                executeMethod == null ? null : new Action<object>(p => executeMethod()),
                canExecuteMethod == null ? null : new Predicate<object>(p => canExecuteMethod()))
        {
        }
    }
}
