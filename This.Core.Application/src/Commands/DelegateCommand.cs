/*
 * Turns delegates into a HeaderedCommand, accepting either an object-taking execute delegate with
 * an optional Predicate<object>, or a parameterless Action with an optional Func<bool>. Each
 * constructor stores exactly one execute delegate and at most one can-execute delegate;
 * OnCanExecute and OnExecute then call whichever was stored, with no delegate for can-execute
 * meaning always executable.
 */
using System;

namespace This.Commands
{
    public class DelegateCommand : HeaderedCommand
    {
        private readonly Predicate<object> canExecuteMethod;

        private readonly Action<object> executeMethod;

        private readonly Func<bool> canExecuteMethodNoArgs;

        private readonly Action executeMethodNoArgs;

        /// <summary>
        /// Passes a null predicate, so this command can always execute.
        /// </summary>
        public DelegateCommand(string header, Action<object> executeMethod)
            : this(header, executeMethod, null)
        {
        }

        public DelegateCommand(Action<object> executeMethod, Predicate<object> canExecuteMethod)
            : this(null, executeMethod, canExecuteMethod)
        {
        }

        public DelegateCommand(string header, Action<object> executeMethod, Predicate<object> canExecuteMethod)
            : base(header)
        {
            if (executeMethod == null)
                throw new ArgumentNullException("executeMethod");
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        /// <summary>
        /// Resolves to the (string, Action) constructor, because an Action cannot convert to
        /// Predicate&lt;object&gt;.
        /// </summary>
        public DelegateCommand(Action executeMethod)
            : this(null, executeMethod)
        {
        }

        /// <summary>
        /// Leaves both can-execute fields null, so OnCanExecute returns true.
        /// </summary>
        public DelegateCommand(string header, Action executeMethod)
            : base(header)
        {
            if (executeMethod == null)
                throw new ArgumentNullException("executeMethod");
            this.executeMethodNoArgs = executeMethod;
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : this(null, executeMethod, canExecuteMethod)
        {
        }

        public DelegateCommand(string header, Action executeMethod, Func<bool> canExecuteMethod)
            : base(header)
        {
            if (executeMethod == null)
                throw new ArgumentNullException("executeMethod");
            this.executeMethodNoArgs = executeMethod;
            this.canExecuteMethodNoArgs = canExecuteMethod;
        }

        /// <summary>
        /// The object predicate wins over the parameterless one; since no constructor sets both,
        /// the order only matters for which null check runs first.
        /// </summary>
        protected override bool OnCanExecute(object parameter)
        {
            if (canExecuteMethod != null)
                return canExecuteMethod(parameter);
            else if (canExecuteMethodNoArgs != null)
                return canExecuteMethodNoArgs();
            else
                return true;
        }

        protected override void OnExecute(object parameter)
        {
            // Only one of the two execute fields is ever non-null, so exactly one delegate runs
            // per Execute.
            if (executeMethod != null)
                executeMethod(parameter);
            if (executeMethodNoArgs != null)
                executeMethodNoArgs();
        }
    }
}
