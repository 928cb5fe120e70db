/*
 * Models an application use case as a tree node with a key, child use cases and parts that carry
 * view models and register views with a region manager. A tree becomes usable once a
 * UseCaseManager is set through IUseCaseInternal.SetManager, which spreads the manager, a default
 * scope and view registration to every descendant; until then activation and deactivation throw.
 * Activation runs parent before child, first deactivates the use case active in the same scope
 * unless that scope is multi-scope, then notifies the manager and activates parts. Deactivation
 * checks vetoes recursively, then works child first. The Introspection helpers read view models
 * from the active subtree and drive WPF command bindings on a use case's parts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using This.Internal;
using This.Logging;
using This.Regions;
using This.Resources;
using This.ViewModels;

namespace This.Modularity
{
    public class UseCase : UseCaseObject, IUseCaseInternal
    {
        /// <summary>
        /// Current activation argument; the setter disposes a replaced IDisposable value, and
        /// deactivation clears it, which disposes it too.
        /// </summary>
        private object parameter;
        private ILoggerFacade logger;

        private bool isActive;
        private bool isReactivated;

        /// <summary>
        /// Mutable backing lists; callers only see the read-only wrappers, so Add and AddPart are
        /// the only ways in.
        /// </summary>
        private ObservableCollection<UseCase> children;
        private ObservableCollection<UseCasePart> parts;

        public string Header { get; set; }
        
        public UseCase Parent { get; private set; }
        
        public UseCaseManager Manager { get; private set; }

        public UseCaseScope Scope { get; private set; }
        
        public ReadOnlyObservableCollection<UseCase> Children { get; private set; }
        
        public ReadOnlyObservableCollection<UseCasePart> Parts { get; private set; }

        public object RestrictToRegionKey { get; set; }

        public object Tag { get; set; }

        /// <summary>
        /// Shared by all use cases. It is incremented by each Activate call that passes
        /// ThrowIfNotReady, even one that later returns false or throws, so a changed value shows
        /// some activation was attempted since it was read.
        /// </summary>
        public static long ActivationToken { get; private set; }

        public UseCase(object key): base(key)
        {
            // Keys are required because every lookup (TryGet, HasKey) compares by key.
            Guard.ThrowArgumentNullException(key, "key");

            logger = LoggerManagerFacade.CreateLogger(GetType());
            children = new ObservableCollection<UseCase>();
            Children = new ReadOnlyObservableCollection<UseCase>(children);
            parts = new ObservableCollection<UseCasePart>();
            Parts = new ReadOnlyObservableCollection<UseCasePart>(parts);
        }

        /// <summary>
        /// A null scope is allowed; SetManager later replaces it with a scope built on the parent,
        /// or on the manager for a root.
        /// </summary>
        public UseCase(object key, UseCaseScope scope): this(key)
        {
            Scope = scope;
        }

        public UseCase(object key, params UseCase[] children) : this(key)
        {
            // Children go through Add, so each must be unattached and have a unique key. This node
            // has no manager yet, so the child's SetManager(null) returns at once.
            children.ForEach(c => Add(c));
        }

        public UseCase(object key, UseCaseScope scope, params UseCase[] children) : this(key, scope)
        {
            children.ForEach(c => Add(c));
        }

        private UseCase(object key, string header) : this(key)
        {
            Header = header;
        }

        public UseCase(object key, string header, UseCaseScope scope) : this(key, scope)
        {
            Header = header;
        }

        public UseCase(object key, string header, params UseCase[] children) : this(key, children)
        {
            Header = header;
        }

        public UseCase(object key, string header, UseCaseScope scope, params UseCase[] children) : this(key, scope, children)
        {
            Header = header;
        }

        /// <summary>
        /// Evaluated lazily on each enumeration; Activate and Deactivate raise PropertyChanged for
        /// it on the parent.
        /// </summary>
        public IEnumerable<UseCase> ActiveChildren => Children.Where(c => c.IsActive == true);

        public object Parameter
        {
            get { return parameter;  }
            private set
            {
                var d = parameter as IDisposable;
                // Compared by reference: reassigning the same instance keeps it alive; a different
                // value disposes the old one.
                if (d != null && parameter != value)
                    d.Dispose();

                parameter = value;
            }
        }

        public bool IsActive 
        {
            get { return isActive; }
            private set
            {
                isActive = value;
                RaisePropertyChanged(() => IsActive);
            }
        }

        public bool IsReactivated
        {
            get { return isReactivated; }
            set
            {
                isReactivated = value;
                RaisePropertyChanged(() => IsReactivated);
            }
        }

        public bool HasKey(object key)
        {
            // Key equality is left to KeyOperations.IsKeyEqual rather than reference comparison.
            return KeyOperations.IsKeyEqual(this.Key, key);
        }

        /// <summary>
        /// Returns this so calls chain, e.g. root.Add(a).Add(b).
        /// </summary>
        public UseCase Add(UseCase child)
        {
            Guard.ThrowArgumentNullException(child, "scope");

            // A use case belongs to at most one tree position.
            if (child.Parent != null || child.Manager != null)
                throw new ArgumentException("UseCase already in use.");

            // Uniqueness is checked only among direct children; the same key may recur deeper in
            // the tree.
            if (TryGet(child.Key) != null)
                throw new ArgumentException("UseCase key already in use.");

            // Parent is set before SetManager, because SetManager derives a missing scope from
            // Parent.
            child.Parent = this;
            ((IUseCaseInternal)child).SetManager(this.Manager);

            children.Add(child);

            return this;
        }

        public UseCase this[object key] 
        { 
            get { return Get(key); } 
        }

        public UseCase Get(object key)
        {
            UseCase result = TryGet(key);
            if (result == null)
                throw new IndexOutOfRangeException(string.Format(Strings.UseCaseKeyNotFoundException, key, Key));

            return result;
        }

        /// <summary>
        /// Searches direct children only and returns the first match or null; a null key throws.
        /// </summary>
        public UseCase TryGet(object key)
        {
            Guard.ThrowArgumentNullException(key, "key");

            UseCase result = this.Children.FirstOrDefault(c => c.HasKey(key));
            return result;
        }

        public UseCase Get<T>()
        {
            // Finds the child keyed by typeof(T), as UseCase<TViewModel> instances built without
            // an explicit key are.
            return this.Get(typeof(T));
        }

        public bool HasPart(object key)
        {
            Guard.ThrowArgumentNullException(key, "key");

            UseCasePart part = Parts.FirstOrDefault(c => c.HasKey(key));
            return part != null;
        }

        public bool Activate(object parameter)
        {
            // Parameter is replaced before activation, so it stays set even when Activate then
            // returns false.
            Parameter = parameter;
            return Activate();
        }

        public bool ActivatePath(object parameter)
        {
            Parameter = parameter;
            return ActivatePath();
        }

        /// <summary>
        /// Activates every inactive use case from the root down to this one. For root→A→B with only
        /// root active, A and then B are activated. It stops at the first false.
        /// </summary>
        public bool ActivatePath()
        {
            ThrowIfNotReady();

            List<UseCase> path = new List<UseCase>();

            UseCase current = this;
            while (current != null)
            {
                path.Add(current);
                current = current.Parent;
            }

            // The walk gathered this→root; reversing gives root-first order, which Activate needs
            // since it rejects an inactive parent.
            path.Reverse();

            foreach (var p in path)
            {
                // Already-active ancestors are skipped so they are not reactivated.
                if (p.IsActive)
                    continue;

                if (p.Activate() == false)
                    return false;
            } 

            return true;
        }

        public bool Activate()
        {
            ThrowIfNotReady();
            ActivationToken++;

            // True exactly when Activate is called on a use case that is already active.
            IsReactivated = this.IsActive;

            // Reactivation path: the manager and parts are notified again, with no parent or scope
            // checks.
            if (IsActive)
            {
                Manager.NotifyActivate(this);
                parts.ForEach(p => p.Activate());
                return true;
            }

            if (this.Parent != null && this.Parent.IsActive == false)
                throw new InvalidOperationException("UseCase parent not active.");

            // Only a false from the previous use case's Deactivate aborts; activation then leaves
            // this use case inactive.
            if (TryDeactivatePartsInRegions() == false)
                return false;
            
            ReportInfo("UseCase '{0}' activating. Parts: '{1}'.");

            // Set before NotifyActivate and part activation, so both already see this use case as
            // active.
            IsActive = true;

            Manager.NotifyActivate(this);

            parts.ForEach(p => p.Activate());

            ReportInfo("UseCase '{0}' activated. Parts: '{1}'.");

            if (Parent != null)
                Parent.RaisePropertyChanged(() => ActiveChildren);

            return true;
        }

        /// <summary>
        /// Short-circuit: after the first child refuses, the remaining children are not asked to
        /// deactivate, but the result is still false.
        /// </summary>
        public bool DeactivateChildren()
        {
            bool result = true;
            this.ActiveChildren.ToList().ForEach(u =>
                {
                  result = result && u.Deactivate();
                });

            return result;
        }

        /// <summary>
        /// Vetoes are checked first; the parent's ActiveChildren change is raised even when the
        /// result is false.
        /// </summary>
        public bool Deactivate()
        {
            bool result = this.DeactivateInternal(true);

            if (Parent != null)
                Parent.RaisePropertyChanged(() => ActiveChildren);

            return result;
        }

        /// <summary>
        /// An inactive use case never vetoes. An active one is vetoed by any child, including
        /// inactive children that return true, by any part, or by the manager.
        /// </summary>
        public bool CanDeactivate()
        {
            ThrowIfNotReady();

            if (IsActive == false)
                return true;

            if (Children.Any(c => c.CanDeactivate() == false))
                return false;

            if (Parts.Any(p => p.CanDeactivate() == false))
                return false;

            if (Manager.NotifyCanDeactivate(this) == false)
                return false;

            return true;
        }

        private bool DeactivateInternal(bool withCanDeactivate)
        {
            ThrowIfNotReady();

            if (IsActive == false)
                return true;

            // One up-front check covers the whole subtree, since CanDeactivate already recurses
            // into children.
            if (withCanDeactivate == true && this.CanDeactivate() == false)
                return false;

            ReportInfo("UseCase '{0}' deactivating. Parts: '{1}'.");

            // Children are passed false, so they skip a second veto check, and their results are
            // ignored.
            Children.ForEach(c => c.DeactivateInternal(false));

            IsActive = false;
            this.IsReactivated = false;

            parts.ForEach(p => p.Deactivate());
            
            // Clearing Parameter disposes it if it is IDisposable.
            Parameter = null;

            // The manager is notified last, after children, flags, parts and parameter are torn
            // down.
            Manager.NotifyDeactivate(this);

            ReportInfo("UseCase '{0}' deactivated. Parts: '{1}'.");

            return true;
        }

        private bool TryDeactivatePartsInRegions()
        {
            ThrowIfNotReady();

            // In a multi-scope, several use cases may be active together, so nothing is
            // deactivated.
            bool isUseCaseScope = Scope.IsMultiScope(this);
            if (isUseCaseScope == true)
                return true;

            UseCase previous = Manager.FindActiveInScope(Scope);
            if (previous == null)
                return true;

            // Otherwise the use case currently active in this scope must agree to deactivate.
            return previous.Deactivate();
        }

        /// <summary>
        /// Guards every activation and deactivation entry point: the use case must be attached to a
        /// manager, and that manager needs Services.
        /// </summary>
        internal void ThrowIfNotReady()
        {
            if (this.Manager == null)
                throw new InvalidOperationException("UseCase not in tree.");

            if (this.Manager.Services == null)
                throw new InvalidOperationException("UseCase root needs kernel.");
        }

        public void AddPart(UseCasePart part)
        {
            // A part belongs to one use case. View registration for it happens in SetManager or
            // RegisterViews, not here.
            if (part.UseCase != null)
                throw new ArgumentException("UseCasePart already in use.");

            parts.Add(part);
            ((IUseCasePartInternal)part).SetUseCase(this);
        }

        /// <summary>
        /// Attaches this subtree to a manager, fills in a default scope and registers part views
        /// when the manager has a RegionManager, then recurses to children.
        /// </summary>
        void IUseCaseInternal.SetManager(UseCaseManager manager)
        {
            // Detaching an already detached use case is a no-op; this is what makes Add work
            // inside constructors.
            if (manager == null && this.Manager == null)
                return;

            this.Manager = manager;
            if (this.Scope == null)
                this.Scope = new UseCaseScope(Parent ?? (object)Manager);

            if (Manager.RegionManager != null)
                parts.ForEach(p => p.RegisterView(Manager.RegionManager, this));

            foreach (var c in this.Children)
                ((IUseCaseInternal)c).SetManager(manager);
        }

        /// <summary>
        /// Re-registers the views of every part in the subtree against an explicit region manager;
        /// both arguments are required.
        /// </summary>
        void IUseCaseInternal.RegisterViews(UseCaseManager manager, RegionManager regionManager)
        {
            Guard.ThrowArgumentNullException(manager, "manager");
            Guard.ThrowArgumentNullException(regionManager, "regionManager");

            parts.ForEach(p => p.RegisterView(regionManager, this));

            foreach (var c in this.Children)
                ((IUseCaseInternal)c).RegisterViews(manager, regionManager);
        }

        private void ReportInfo(string format)
        {
            // Aggregate without a seed throws on an empty sequence, hence the count check; part
            // keys "a" and "b" give "a, b".
            string parts = this.parts.Count > 0 ? this.parts.Select(p => p.Key.ToString()).Aggregate((p1, p2) => p1 + ", " + p2) : "";

            logger.Info(string.Format(format, Key, parts));
        }
    }

    /// <summary>
    /// Read-only queries over a use case tree plus a way to run WPF command bindings owned by its
    /// parts' view models.
    /// </summary>
    public static class Introspection
    {
        public static T GetViewModel<T>(UseCase usecase)
        {
            if (usecase == null)
                return default(T);

            // Returns the first match in depth-first order of the active subtree, or default(T)
            // when there is none.
            return GetViewModels<T>(usecase).FirstOrDefault();
        }

        /// <summary>
        /// Returns view models of type T from the active subtree, or null for a null use case. The
        /// list is built at once, so later activation changes do not alter it.
        /// </summary>
        public static IEnumerable<T> GetViewModels<T>(UseCase usecase)
        {
            if (usecase == null)
                return null;

            Type t = typeof(T);

            var units = GetActiveUseCases(usecase);

            var results = units
                .SelectMany(u => u.Parts)
                .Where(p => p.ViewModel != null && t.IsAssignableFrom(p.ViewModel.GetType()))
                .Select(p => (T)p.ViewModel);

            return results.ToList();
        }

        public static IEnumerable<UseCase> GetActiveUseCases(UseCase usecase)
        {
            if (usecase == null)
                return null;

            List<UseCase> result = new List<UseCase>();
            GetActiveUseCases(usecase, result);

            return result;
        }

        /// <summary>
        /// Pre-order walk that adds a use case and then its children. An inactive node ends its
        /// branch, so active descendants under an inactive child are not included.
        /// </summary>
        public static void GetActiveUseCases(UseCase usecase, List<UseCase> result)
        {
            if (usecase == null || result == null)
                return;

            if (usecase.IsActive == false)
                return;

            result.Add(usecase);

            foreach (var u in usecase.Children)
            {
                GetActiveUseCases(u, result);
            }
        }

        public static bool Execute(UseCase usecase, System.Windows.Input.ICommand command)
        {
            if (usecase == null || command == null)
                return false;

            return Execute(usecase, command, null);
        }

        /// <summary>
        /// Only bindings on this use case's own parts are used, not its children's. Commands are
        /// matched by reference.
        /// </summary>
        public static bool Execute(UseCase usecase, System.Windows.Input.ICommand command, object parameter)
        {
            if (usecase == null || command == null)
                return false;

            var commands = usecase
                .Parts
                .Select(p => GetCommandBindings(p.ViewModel))
                .Where(i => i != null)
                .SelectMany(i => i)
                .Where(b => b.Command == command)
                .ToList();

            // CommandBinding and the routed event args expose no public way to invoke them
            // directly, so their non-public instance members are reached through reflection.
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

            var methods = typeof(System.Windows.Input.CommandBinding).GetMethods(flags);

            var executeMethod = methods.FirstOrDefault(m => m.Name == "OnExecuted");
            if (executeMethod == null)
                throw new InvalidOperationException();

            // Passed to the non-public ExecutedRoutedEventArgs constructor as (command,
            // parameter).
            var args = new object[] { command, parameter };

            var evt = Activator.CreateInstance(
                typeof(System.Windows.Input.ExecutedRoutedEventArgs),
                flags,
                null /* binder */,
                args,
                null /* culture */) as System.Windows.Input.ExecutedRoutedEventArgs;

            evt.RoutedEvent = System.Windows.Input.CommandManager.ExecutedEvent;

            // One event object is shared by all bindings; the first binding that marks it handled
            // stops the loop, and with no matching bindings the result is false.
            foreach (var b in commands)
            {
                executeMethod.Invoke(b, new object[] { usecase, evt });
                if (evt.Handled == true)
                    break;
            }

            return evt.Handled;
        }

        public static bool CanExecute(UseCase usecase, System.Windows.Input.ICommand command)
        {
            if (usecase == null || command == null)
                return false;

            return CanExecute(usecase, command, null);
        }

        public static bool CanExecute(UseCase usecase, System.Windows.Input.ICommand command, object parameter)
        {
            if (usecase == null || command == null)
                return false;

            var commands = usecase
                .Parts
                .Select(p => GetCommandBindings(p.ViewModel))
                .Where(i => i != null)
                .SelectMany(i => i)
                .Where(b => b.Command == command)
                .ToList();

            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

            var methods = typeof(System.Windows.Input.CommandBinding).GetMethods(flags);

            var executeMethod = methods.FirstOrDefault(m => m.Name == "OnCanExecute");
            if (executeMethod == null)
                throw new InvalidOperationException();

            var args = new object[] { command, parameter };

            var evt = Activator.CreateInstance(
                typeof(System.Windows.Input.CanExecuteRoutedEventArgs),
                flags,
                null /* binder */,
                args,
                null /* culture */) as System.Windows.Input.CanExecuteRoutedEventArgs;

            evt.RoutedEvent = System.Windows.Input.CommandManager.CanExecuteEvent;

            foreach (var b in commands)
            {
                executeMethod.Invoke(b, new object[] { usecase, evt });
                if (evt.Handled == true)
                    break;
            }

            // True only if some binding handled the query and allowed execution; an unhandled
            // query counts as cannot execute.
            return evt.Handled && evt.CanExecute;
        }

        /// <summary>
        /// ICommandBindingSourceInternal takes precedence over ICommandBindingSource; any other
        /// view model yields null, which callers filter out.
        /// </summary>
        private static List<System.Windows.Input.CommandBinding> GetCommandBindings(object viewModel)
        {
            if (viewModel == null)
                return null;

            var icsi = viewModel as ICommandBindingSourceInternal;
            if (icsi != null)
            {
                return icsi.GetAllCommandBindings();
            }

            var cs = viewModel as ICommandBindingSource;
            if (cs != null)
            {
                return cs.CommandBindings;
            }

            return null;
        }
    }
}
