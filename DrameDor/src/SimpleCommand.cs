/*
 * Adapts one of four delegate shapes to ICommand: each constructor fills a single execute field,
 * and Execute calls whichever fields are non-null. CanExecute ignores its parameter and returns
 * true when no predicate was given. CanExecuteChanged is routed to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own schedule.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DrameDor
{
    // Simple command wrapping a synchronous or asynchronous execute method, with or without a parameter
    public class SimpleCommand : ICommand
    {
        private readonly Func<bool> canExecute;
        private readonly Action execute;
        private readonly Action<Object> executeParam;
        private readonly Func<Task> executeAsync;
        private readonly Func<Object, Task> executeAsyncParam;

        public SimpleCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public SimpleCommand(Action<Object> execute, Func<bool> canExecute = null)
        {
            this.executeParam = execute;
            this.canExecute = canExecute;
        }

        public SimpleCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            this.executeAsync = execute;
            this.canExecute = canExecute;
        }

        public SimpleCommand(Func<Object, Task> execute, Func<bool> canExecute = null)
        {
            this.executeAsyncParam = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return this.canExecute == null ? true : this.canExecute();
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            if (this.execute != null) execute();
            // The returned Task is discarded, so Execute returns before asynchronous work finishes
            // and does not observe its exceptions.
            if (this.executeAsync != null) _ = executeAsync();
            if (this.executeParam != null) executeParam(parameter);
            if (this.executeAsyncParam != null) _ = executeAsyncParam(parameter);
        }
    }
}
