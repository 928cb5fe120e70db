/*
 * Holds the root of a use case tree and the region manager, and finds use cases by walking that
 * tree depth first from the root. RegisterTypes scans types and assemblies carrying part
 * attributes. For each matching use case it adds a part when none with that key exists, and it
 * adds a region view when the attribute names a view type and region. The Notify methods pass
 * activation and deactivation to the registered observers. A key handler on every window runs the
 * first view model command whose gesture matches, looking only at active use cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using This.Commands;
using This.Internal;
using This.Logging;
using This.Regions;
using This.ServiceLocation;
using This.ViewModels;

namespace This.Modularity
{
	public class UseCaseManager
	{
		private readonly ILoggerFacade logger;
		private UseCase useCase;
		private RegionManager regionManager;
		/// <summary>
		/// Observers in registration order; Add does no duplicate check.
		/// </summary>
		internal List<IUseCaseActivationAware> activationAware;

		public IServiceLocator Services { get; set; }

		public UseCaseManager()
		{
			logger = LoggerManagerFacade.CreateLogger(GetType());
			activationAware = new List<IUseCaseActivationAware>();

			// Defaults to the ambient locator at construction; callers may replace it.
			Services = ServiceLocator.Current;

			// The handler is registered once per constructed manager, so every manager created
			// adds its own handler for all windows.
			EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDown));
		}

		public UseCase UseCase
		{
			get { return useCase; }
			set
			{
				useCase = value;

				// Gives the root a reference back to this manager; a null root is stored without
				// that call.
				if (useCase != null)
					((IUseCaseInternal)useCase).SetManager(this);

			}
		}

		public RegionManager RegionManager
		{
			get { return regionManager; }
			set
			{
				regionManager = value;

				// Views are registered only when both are set, so assign UseCase before
				// RegionManager; setting UseCase later does not register them.
				if (UseCase != null && RegionManager != null)
					((IUseCaseInternal)UseCase).RegisterViews(this, RegionManager);
			}
		}

		public UseCase GetUseCase(object key)
		{
			return FindUseCase(key);
		}

		public UseCase GetUseCase(object key, UseCase start)
		{
			return FindUseCase(key, start);
		}

		public IEnumerable<UseCase> GetUseCases(object key)
		{
			return FindUseCases(key, null, null);
		}

		/// <summary>
		/// findPredicate picks which visited use cases are returned, while a use case failing
		/// searchPredicate is skipped together with its whole subtree.
		/// </summary>
		public IEnumerable<UseCase> GetUseCases(object key, Func<UseCase, bool> findPredicate, Func<UseCase, bool> searchPredicate)
		{
			return FindUseCases(key, findPredicate, searchPredicate);
		}

		public IEnumerable<UseCase> GetUseCases(object key, Func<UseCase, bool> findPredicate)
		{
			// One predicate both selects and prunes, so descendants of a non-matching use case are
			// never reached.
			return FindUseCases(key, findPredicate, findPredicate);
		}

		public IEnumerable<UseCase> GetUseCases(Func<UseCase, bool> findPredicate)
		{
			return FindUseCases(null, findPredicate, findPredicate);
		}

		public IEnumerable<UseCase> GetUseCases(Func<UseCase, bool> findPredicate, Func<UseCase, bool> searchPredicate)
		{
			return FindUseCases(null, findPredicate, searchPredicate);
		}

		public void RegisterTypes()
		{
			RegisterTypes(AppDomain.CurrentDomain.GetAssemblies());
		}

		public void RegisterTypes(IEnumerable<UseCase> forUseCases)
		{
			RegisterTypes(forUseCases, AppDomain.CurrentDomain.GetAssemblies());
		}

		/// <summary>
		/// Only use cases in forUseCases can receive parts, matched to each attribute's UseCaseKey;
		/// attributes with a null UseCaseKey are dropped.
		/// </summary>
		public void RegisterTypes(IEnumerable<UseCase> forUseCases, IEnumerable<Assembly> assemblies)
		{
			Guard.ThrowArgumentNullException(forUseCases);
			Guard.ThrowArgumentNullException(assemblies);

			// Materialized once, because the lookup below runs once for every attribute.
			var filter = forUseCases.ToList();

			var q = from a in from t in ReflectionOperations.GetTypes(logger, assemblies)
					let attributes = t.GetCustomAttributes(typeof(UseCasePartAttribute), true)
					where attributes != null && attributes.Length > 0
					select new { t, attributes = attributes.Cast<UseCasePartAttribute>() }
				from i in a.attributes
				let f = i.UseCaseKey != null ? filter.FirstOrDefault(u => KeyOperations.IsKeyEqual(u.Key, i.UseCaseKey)) : null
				where f != null
				select new { Type = a.t, Attribute = i, UseCase = f };

			foreach (var part in q)
			{
				// The part key falls back to the decorated type. A second attribute with the same
				// key adds no second part, though its region view is still added.
				var usecaseKey = part.Attribute.UseCasePartKey ?? part.Type;

				if (!part.UseCase.HasPart(usecaseKey))
					part.UseCase.AddPart(new UseCasePart(part.Type, usecaseKey));

				if (RegionManager != null && part.Attribute.ViewType != null && part.Attribute.RegionKey != null)
					RegionManager.Add(new RegionView(part.Attribute.RegionKey, part.Attribute.ViewType, part.UseCase.Key, usecaseKey) { Selector = part.Attribute.GetSelector() });
			}
		}

		/// <summary>
		/// This overload matches attributes against the whole tree under UseCase rather than a
		/// given list, and it also reads assembly-level attributes.
		/// </summary>
		public void RegisterTypes(IEnumerable<Assembly> assemblies)
		{
			Guard.ThrowArgumentNullException(assemblies, nameof(assemblies));

			var typeQuery = from a in from t in ReflectionOperations.GetTypes(logger, assemblies)
					let attributes = t.GetCustomAttributes(typeof(UseCasePartAttribute), true)
					where attributes != null && attributes.Length > 0
					select new { t, attributes = attributes.Cast<UseCasePartAttribute>() }
				select new { Type = a.t, Attributes = a.attributes };

			foreach (var assemblyPart in typeQuery)
				foreach (var part in assemblyPart.Attributes)
				{
					// A null UseCaseKey matches every use case in the tree, because a null key is
					// no filter in FindUseCases, so IsFor alone decides.
					foreach (var usecase in FindUseCases(part.UseCaseKey).Where(u => u != null))
					{
						if (!part.IsFor(usecase))
							continue;

						var partKey = part.UseCasePartKey ?? assemblyPart.Type;
						
						if (!usecase.HasPart(partKey))
							usecase.AddPart(new UseCasePart(assemblyPart.Type, partKey));

						if (RegionManager != null && part.ViewType != null && part.RegionKey != null)
							RegionManager.Add(new RegionView(part.RegionKey, part.ViewType, usecase.Key, partKey) { Selector = part.GetSelector() });
					}
				}

			// resolve views marked with AssemblyUseCasePartAttribute

			var assemblyQuery = from a in from a in assemblies where !a.IsDynamic
					let attributes = a.GetCustomAttributes(typeof(AssemblyUseCasePartAttribute), true)
					where attributes != null && attributes.Length > 0
					select new { a, attributes = attributes.Cast<AssemblyUseCasePartAttribute>() }
				select new { a.attributes };

			// Assembly-level attributes name the view model type, which serves as both part type
			// and part key; dynamic assemblies are excluded by the query.
			foreach (var attributes in assemblyQuery)
				foreach (var part in attributes.attributes)
				{
					foreach (var usecase in FindUseCases(part.UseCaseKey).Where(u => u != null))
					{
						if (!part.IsFor(usecase))
							continue;

						var viewmodel = part.ViewModelType;

						if (!usecase.HasPart(viewmodel))
							usecase.AddPart(new UseCasePart(part.ViewModelType, viewmodel));

						if (RegionManager != null && part.ViewType != null && part.RegionKey != null)
							RegionManager.Add(new RegionView(part.RegionKey, part.ViewType, usecase.Key, viewmodel) { Selector = part.GetSelector() });
					}
				}
		}

		public void RegisterActivationObserver(IUseCaseActivationAware observer)
		{
			activationAware.Add(observer);
		}

		public void UnregisterActivationObserver(IUseCaseActivationAware observer)
		{
			// List.Remove drops only the first occurrence, so an observer added twice stays
			// registered once.
			if (activationAware.Contains(observer))
				activationAware.Remove(observer);
		}

		internal void NotifyActivatePart(UseCasePart part)
		{
			// The snapshot lets an observer register or unregister observers during its callback
			// without breaking the loop.
			activationAware.ToArray().ForEach(p => p.ActivatePart(part));
		}

		internal void NotifyDeactivatePart(UseCasePart part)
		{
			activationAware.ToArray().ForEach(p => p.DeactivatePart(part));
		}

		internal bool NotifyCanDeactivatePart(UseCasePart part)
		{
			// Any stops at the first veto, so later observers are not asked; with no observers the
			// result is true.
			if (activationAware.Any(p => !p.CanDeactivatePart(part)))
				return false;

			return true;
		}

		internal void NotifyActivate(UseCase useCase)
		{
			activationAware.ToArray().ForEach(p => p.Activate(useCase));
		}

		internal void NotifyDeactivate(UseCase useCase)
		{
			activationAware.ToArray().ForEach(p => p.Deactivate(useCase));
		}

		internal bool NotifyCanDeactivate(UseCase useCase)
		{
			if (activationAware.Any(p => !p.CanDeactivate(useCase)))
				return false;

			return true;
		}

		internal IEnumerable<UseCase> FindUseCases(object key)
		{
			return FindUseCases(key, this.UseCase, null, null);
		}

		internal IEnumerable<UseCase> FindUseCases(object key, Func<UseCase, bool> findPredicate, Func<UseCase, bool> searchPredicate)
		{
			return FindUseCases(key, this.UseCase, findPredicate, searchPredicate);
		}

		internal UseCase FindUseCase(object key)
		{
			return FindUseCase(key, this.UseCase);
		}

		/// <summary>
		/// Lazy pre-order walk, in which a use case is yielded before its descendants and children
		/// follow Children order; a null key matches every use case.
		/// </summary>
		internal IEnumerable<UseCase> FindUseCases(object key, UseCase start, Func<UseCase, bool> findPredicate, Func<UseCase, bool> searchPredicate)
		{
			if (start == null)
				yield break;

			// Failing searchPredicate ends the whole branch, even where descendants would pass.
			if (searchPredicate != null && !searchPredicate(start))
				yield break;

			if ((key == null || start.HasKey(key)) && (findPredicate == null || findPredicate(start)))
				yield return start;

			foreach (var usecase in start.Children)
				foreach (var child in FindUseCases(key, usecase, findPredicate, searchPredicate))
					yield return child;
		}

		internal UseCase FindUseCase(object key, UseCase start)
		{
			Guard.ThrowArgumentNullException(key, nameof(key));

			if (start == null)
				return null;

			// The first match in pre-order wins, so a parent with the key hides any descendant
			// with the same key.
			if (start.HasKey(key))
				return start;

			foreach (var usecase in start.Children)
			{
				var child = FindUseCase(key, usecase);

				if (child != null)
					return child;
			}

			return null;
		}

		internal UseCase FindActiveInScope(UseCaseScope scope)
		{
			Guard.ThrowArgumentNullException(scope, nameof(scope));

			if (UseCase == null)
				return null;

			return FindActiveInScope(scope, UseCase);
		}

		internal UseCase FindActiveInScope(UseCaseScope scope, UseCase start)
		{
			Guard.ThrowArgumentNullException(scope, nameof(scope));

			if (start == null)
				return null;

			// A use case matches only if it is active and its scope key equals the requested one,
			// but the search still enters the children of inactive use cases.
			if (start.IsActive && start.Scope != null)
				if (UseCaseScope.IsUseCaseScopeKeyEqual(scope.Key, start.Scope.Key))
					return start;

			foreach (var usecase in start.Children)
			{
				var child = FindActiveInScope(scope, usecase);

				if (child != null)
					return child;
			}

			return null;
		}

		internal UseCasePart FindActivePart(object useCaseKey, object partKey)
		{
			if (UseCase == null)
				return null;

			return FindActivePart(useCaseKey, partKey, UseCase);
		}

		internal UseCasePart FindActivePart(object useCaseKey, object partKey, UseCase start)
		{
			Guard.ThrowArgumentNullException(useCaseKey, nameof(useCaseKey));

			if (start == null)
				return null;

			// An active use case with the key supplies its first part having partKey, or its first
			// part when partKey is null. If it has none, the search moves on to its children.
			if (start.IsActive && start.HasKey(useCaseKey))
			{
				var part = partKey != null
					? start.Parts.FirstOrDefault(p => p.HasKey(partKey))
					: start.Parts.FirstOrDefault();

				if (part != null)
					return part;
			}

			foreach (var usecase in start.Children)
			{
				var child = FindActivePart(useCaseKey, partKey, usecase);

				if (child != null)
					return child;
			}

			return null;
		}

		private void OnKeyDown(object sender, KeyEventArgs args)
		{
			// Auto-repeat and already handled presses are ignored, so holding a key runs a command
			// at most once.
			if (args.IsRepeat || args.Handled)
				return;

			if (!IsValidHotkey(args.Key, Keyboard.Modifiers))
				return;

			// Example: with an active root, an active child A and an inactive child B, the list
			// holds root then A, and B's subtree is skipped.
			var usecases = CollectActiveUseCases(this);

			// The first match is taken in tree order, then part order, then command order. If that
			// command cannot execute, nothing runs, even when a later match could.
			var command = (from usecase in usecases
						   from part in usecase.Parts
						   let vm = part.ViewModel as ViewModelBase
						   where vm != null
						   from @base in vm.Commands.OfType<HeaderedCommand>()
						   where IsCommand(args, @base)
						   select @base).FirstOrDefault();

			if (command != null && command.CanExecute(null))
			{
				command.Execute(null);
				// Marking the event handled stops further routing of this key press.
				args.Handled = true;
			}
		}

		private bool IsCommand(KeyEventArgs args, HeaderedCommand command)
		{
			if (!command.HasKeyGestures)
				return false;

			// With a null target, only the event's key and modifiers decide the match.
			foreach (var keyGesture in command.KeyGestures)
				if (keyGesture.Matches(null, args))
					return true;

			return false;
		}

		private List<UseCase> CollectActiveUseCases(UseCaseManager manager)
		{
			var usecases = new List<UseCase>();

			if (manager.UseCase != null)
				CollectActiveUseCases(manager.UseCase, usecases);

			return usecases;
		}

		private void CollectActiveUseCases(UseCase usecase, List<UseCase> usecases)
		{
			// An inactive use case cuts off its entire subtree, active descendants included.
			if (usecase.IsActive)
			{
				usecases.Add(usecase);

				usecase.Children.ForEach(u => CollectActiveUseCases(u, usecases));
			}
		}

		/// <summary>
		/// Examples: F5 or NumPad3 alone passes; Ctrl+S passes; Ctrl pressed with only a Ctrl key
		/// itself fails; plain S or 7 fails; other unmodified keys such as Escape pass.
		/// </summary>
		internal static bool IsValidHotkey(Key key, ModifierKeys modifiers)
		{
			if ((key >= Key.F1 && key <= Key.F24)
				|| (key >= Key.NumPad0 && key <= Key.Divide))
				return true;

			// Shift is outside the mask, so Shift with a letter or digit falls through and is
			// treated as typing.
			if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) > 0)
			{
				switch (key)
				{
					case Key.LWin:
					case Key.RWin:
					case Key.LeftCtrl:
					case Key.RightCtrl:
					case Key.LeftAlt:
					case Key.RightAlt:
						return false;
				}

				return true;
			}

			if ((key >= Key.D0 && key <= Key.D9) || (key >= Key.A && key <= Key.Z))
				return false;

			return true;
		}
	}
}
