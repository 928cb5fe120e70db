/*
 * Base view model that holds a command list, command bindings and a TaskState whose policy makes
 * HeaderedCommand items re-query CanExecute. Activation runs through the explicit
 * IViewModelActivation members. Activate sets CurrentPart, which also adopts the part's manager,
 * then marks the model active, calls the OnActivate hook and bumps ActivateToken. Deactivate
 * clears IsActive, calls the hook and finally clears CurrentPart.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;

using System.Windows.Input;
using This.Commands;
using This.Modularity;
using This.Tasks;
using This.Regions;
using System.Windows;

namespace This.ViewModels
{
    public class ViewModelBase : NotificationObject, IViewModelActivation, ICommandBindingSource, ICommandBindingSourceInternal
    {
        private UseCaseManager manager;
        private UseCasePart currentPart;

        public List<ICommand> Commands { get; private set; }
        public TaskState State { get; private set; }

        public List<CommandBinding> CommandBindings { get; private set; }

        public bool IsActive
        {
            get; private set;
        }

        public long ActivateToken
        {
            get;set;
        }

        public ViewModelBase()
        {
            this.Commands = new List<ICommand>();
            this.State = new TaskState();
            // Both callbacks given to the policy call OnRefreshCommands, so either kind of
            // task-state notification refreshes the commands' CanExecute.
            this.State.TaskPolicy = new TaskStatePolicy(s => OnRefreshCommands(), (s, r) => OnRefreshCommands());
            this.CommandBindings = new List<CommandBinding>();
        }

        public UseCaseManager Manager
        {
            get { return this.manager; }
            set { this.SetProperty(value, out this.manager, () => Manager); }
        }

        public UseCasePart CurrentPart
        {
            get { return this.currentPart; }
            private set
            {
                this.SetProperty(value, out this.currentPart, () => CurrentPart);
                // Manager changes only when the part leads to a non-null manager. Clearing
                // CurrentPart on deactivation leaves Manager as it was.
                if (value?.UseCase?.Manager != null)
                {
                    Manager = value.UseCase.Manager;
                }
            }
        }

        protected virtual void OnActivate(UseCasePart part)
        {

        }

        protected virtual void OnDeactivate(UseCasePart part)
        {

        }

        protected virtual bool OnCanDeactivate(UseCasePart part)
        {
            return true;
        }

        void IViewModelActivation.Activate(UseCasePart part)
        {
            this.CurrentPart = part;
            IsActive = true;
            this.OnActivate(part);
            // ActivateToken is incremented after OnActivate, so inside the hook it still holds the
            // previous count.
            ActivateToken++;

        }

        void IViewModelActivation.Deactivate(UseCasePart part)
        {
            // The finally block clears CurrentPart even if OnDeactivate throws. IsActive is
            // already false by then.
            try
            {
                IsActive = false;
                this.OnDeactivate(part);
            }
            finally
            {
                this.CurrentPart = null;
            }
        }

        bool IViewModelActivation.CanDeactivate(UseCasePart part)
        {
            return OnCanDeactivate(part);
        }


        /// <summary>
        /// A List result is returned as it is, without copying. By default this is the model's own
        /// CommandBindings instance, so callers that change it change the model.
        /// </summary>
        List<CommandBinding> ICommandBindingSourceInternal.GetAllCommandBindings()
        {
            IEnumerable<CommandBinding> bindings = this.OnGetComandBindings();
            if (bindings is List<CommandBinding>)
                return (List<CommandBinding>)bindings;
            else
                return bindings.ToList();
        }

        protected virtual IEnumerable<CommandBinding> OnGetComandBindings()
        {
            return this.CommandBindings;
        }

        protected virtual void OnRefreshCommands()
        {
            if (this.Commands != null)
                this.Commands.OfType<HeaderedCommand>().ForEach(c => c.RaiseCanExecuteChanged());
        }
    }
}
