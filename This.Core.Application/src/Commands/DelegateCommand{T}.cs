/*
 * Command whose delegates take a typed argument: the object parameter is cast to T before each
 * call, and a missing predicate means always executable.
 */
using System;

namespace This.Commands
{
    public class DelegateCommand<T> : HeaderedCommand
    {
        private readonly Predicate<T> canExecuteMethod;

        private readonly Action<T> executeMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(null, executeMethod, null)
        {
        }

        public DelegateCommand(string header, Action<T> executeMethod)
            : this(header, executeMethod, null)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Predicate<T> canExecuteMethod)
            : this(null, executeMethod, canExecuteMethod)
        {
        }

        public DelegateCommand(string header, Action<T> executeMethod, Predicate<T> canExecuteMethod)
            : base(header)
        {
            if (executeMethod == null)
                throw new ArgumentNullException("executeMethod");
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        protected override bool OnCanExecute(object parameter)
        {
            // The cast throws InvalidCastException when the parameter is not a T, and a null
            // parameter throws when T is a value type.
            return
                canExecuteMethod == null ||
                canExecuteMethod((T)parameter);
        }

        protected override void OnExecute(object parameter)
        {
            // The execute delegate is never null here, because the constructor rejects null.
            executeMethod((T)parameter);
        }
    }
}
