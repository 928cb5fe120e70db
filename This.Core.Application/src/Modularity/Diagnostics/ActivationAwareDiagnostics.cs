using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace This.Modularity.Diagnostics
{
	/// <summary>
	/// Tracks activation changes for a usecase.
	/// </summary>
	/// <seealso cref="This.Modularity.UseCaseActivationAware" />
	public class ActivationAwareDiagnostics : UseCaseActivationAware
	{
		/// <summary>
		/// Weak references so registering here does not keep an observer alive; dead entries are
		/// pruned on each notification.
		/// </summary>
		private List<WeakReference> weakAwareItems;

		/// <summary>
		/// Gets the history.
		/// </summary>
		/// <value>
		/// The history.
		/// </value>
		public ObservableCollection<ActivationItemDiagnostics> History { get; private set; }

		/// <summary>
		/// Gets the active items.
		/// </summary>
		/// <value>
		/// The active items.
		/// </value>
		public ObservableCollection<UseCaseObject> ActiveItems { get; private set; }

		/// <summary>
		/// Gets the active use cases.
		/// </summary>
		/// <value>
		/// The active use cases.
		/// </value>
		public ObservableCollection<UseCase> ActiveUseCases { get; private set; }

		/// <summary>
		/// Gets the active use case parts.
		/// </summary>
		/// <value>
		/// The active use case parts.
		/// </value>
		public ObservableCollection<UseCasePart> ActiveUseCaseParts { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="ActivationAwareDiagnostics"/> class.
		/// </summary>
		public ActivationAwareDiagnostics()
		{
			weakAwareItems = new List<WeakReference>();
			History = new ObservableCollection<ActivationItemDiagnostics>();
			ActiveItems = new ObservableCollection<UseCaseObject>();
			ActiveUseCaseParts = new ObservableCollection<UseCasePart>();
			ActiveUseCases = new ObservableCollection<UseCase>();
		}

		/// <summary>
		/// Registers an observer.
		/// </summary>
		/// <param name="observer">The observer.</param>
		public void RegisterObserver(IUseCaseActivationAware observer)
		{
			weakAwareItems.Add(new WeakReference(observer));
		}

		/// <summary>
		/// Unregisters an observer.
		/// </summary>
		/// <param name="observer">The observer.</param>
		public void UnregisterObserver(IUseCaseActivationAware observer)
		{
			// Removes every entry for the observer, so duplicate registrations are all cleared in
			// one call.
			List<WeakReference> itemsToRemove = weakAwareItems.Where(w => w.Target == observer).ToList();

			foreach (WeakReference w in itemsToRemove)
				weakAwareItems.Remove(w);
		}

		#region IUseCaseActivationAware Implementation

		/// <summary>
		/// Activates the specified usecase.
		/// </summary>
		/// <param name="usecase">The usecase.</param>
		protected override void OnActivate(UseCase usecase)
		{
			// Prunes collected observers first so the forwarding below only walks live ones.
			RemoveObserver();

			base.OnActivate(usecase);

			// inform the other IUseCaseActivationAwares
			weakAwareItems
				.Select(w => w.Target)
				.OfType<IUseCaseActivationAware>()
				.ForEach(i => i.Activate(usecase));

			// The use case is added once per activation, so a reactivation adds a second entry
			// that one deactivation does not remove.
			ActiveItems.Add(usecase);
			ActiveUseCases.Add(usecase);
			// Inserted at index 0 so History reads newest first; it is never trimmed and grows for
			// the lifetime of this instance.
			History.Insert(0, new ActivationUseCaseDiagnostics(usecase, $"{usecase.Key} {(usecase.IsReactivated ? "re" : string.Empty)}activated."));
		}

		/// <summary>
		/// Deactivates the specified usecase.
		/// </summary>
		/// <param name="usecase">The usecase.</param>
		protected override void OnDeactivate(UseCase usecase)
		{
			RemoveObserver();

			base.OnDeactivate(usecase);

			// inform the other IUseCaseActivationAwares
			weakAwareItems
				.Select(w => w.Target)
				.OfType<IUseCaseActivationAware>()
				.ForEach(i => i.Deactivate(usecase));

			ActiveItems.Remove(usecase);
			ActiveUseCases.Remove(usecase);
			History.Insert(0, new ActivationUseCaseDiagnostics(usecase, $"{usecase.Key} deactivated."));
		}

		/// <summary>
		/// Determines whether this instance can deactivate the specified usecase.
		/// </summary>
		/// <param name="usecase">The usecase.</param>
		/// <returns>Returns <c>true</c> if the usecase can be deactivated <c>false</c> otherwise.</returns>
		protected override Boolean OnCanDeactivate(UseCase usecase)
		{
			// Only records the query; the result comes from the base, and no observers are
			// consulted here.
			RemoveObserver();

			History.Insert(0, new ActivationUseCaseDiagnostics(usecase, $"{usecase.Key} can deactivated."));

			return base.OnCanDeactivate(usecase);
		}

		/// <summary>
		/// Activates the specified usecase.
		/// </summary>
		/// <param name="part">The usecase part.</param>
		protected override void OnActivatePart(UseCasePart part)
		{
			RemoveObserver();

			// Part notifications are not forwarded to registered observers, unlike use case
			// notifications.
			base.OnActivatePart(part);

			ActiveItems.Add(part);
			ActiveUseCaseParts.Add(part);
			History.Insert(0, new ActivationUseCasePartDiagnostics(part, $"{part.Key} {(part.IsReactivated ? "re" : string.Empty)}activated."));
		}

		/// <summary>
		/// Deactivates the specified usecase part.
		/// </summary>
		/// <param name="part">The usecase part.</param>
		protected override void OnDeactivatePart(UseCasePart part)
		{
			RemoveObserver();

			base.OnDeactivatePart(part);

			ActiveItems.Remove(part);
			ActiveUseCaseParts.Remove(part);
			History.Insert(0, new ActivationUseCasePartDiagnostics(part, $"{part.Key} deactivated."));
		}

		/// <summary>
		/// Determines whether this instance can deactivate the specified usecase part.
		/// </summary>
		/// <param name="part">The usecase part.</param>
		/// <returns>Returns <c>true</c> if the usecase part can be deactivated <c>false</c> otherwise.</returns>
		protected override Boolean OnCanDeactivatePart(UseCasePart part)
		{
			RemoveObserver();

			History.Insert(0, new ActivationUseCasePartDiagnostics(part, $"{part.Key} can deactivated."));

			return base.OnCanDeactivatePart(part);
		}

		#endregion
		#region privates/protected

		/// <summary>
		/// Removes only entries whose target has been collected; live observers stay registered.
		/// </summary>
		private void RemoveObserver()
		{
			List<WeakReference> itemsToRemove = weakAwareItems.Where(w => w.IsAlive == false).ToList();

			foreach (WeakReference w in itemsToRemove)
				weakAwareItems.Remove(w);
		}

		#endregion
	}
}
