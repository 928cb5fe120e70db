using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

using This.Internal;
using This.Regions;
using This.ServiceLocation;

namespace This.Modularity
{
	/// <summary>
	/// Represents the part of a use case.
	/// </summary>
	/// <seealso cref="This.Modularity.UseCaseObject" />
	public class UseCasePart : UseCaseObject, IUseCasePartInternal
	{
		#region fields

		private Type viewmodelType;
		private Boolean isActive;
		private Boolean _IsReactivated;

		#endregion
		#region properties

		/// <summary>
		/// Gets the view model.
		/// </summary>
		public Object ViewModel { get; private set; }

		/// <summary>
		/// Gets the usecase the part belongs to.
		/// </summary>
		/// <seealso cref="UseCase"/>
		public UseCase UseCase { get; private set; }
		#endregion

		#region ctor

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePart"/> class.
		/// </summary>
		/// <param name="viewmodelType">Type of the viewmodel.</param>
		/// <param name="partKey">The part key.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="viewmodelType"/> - or - <paramref name="partKey"/> - </exception>
		public UseCasePart(Type viewmodelType, Object partKey)
			: base(partKey)
		{
			// Both keys are checked here even though the base constructor also receives partKey,
			// so a null key fails with a parameter name before any state is stored.
			Guard.ThrowArgumentNullException(viewmodelType, nameof(viewmodelType));
			Guard.ThrowArgumentNullException(partKey, nameof(partKey));

			// The single-argument object constructor never sets this field, so such a part gets no
			// view model resolved in Activate.
			this.viewmodelType = viewmodelType;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePart"/> class.
		/// </summary>
		/// <param name="viewmodelType">Type of the viewmodel.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="viewmodelType"/> - </exception>
		public UseCasePart(Type viewmodelType)
			: this(viewmodelType, viewmodelType)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePart"/> class.
		/// </summary>
		/// <param name="partKey">The part key.</param>
		public UseCasePart(Object partKey)
			: base(partKey)
		{

		}
		#endregion

		#region public api

		/// <summary>
		/// Gets a value indicating whether this is active.
		/// </summary>
		public Boolean IsActive
		{
			get { return isActive; }
			// SetProperty only writes through the out field; whether it raises change notification
			// for unchanged values is decided there, so Activate and Deactivate raise IsActive
			// again explicitly.
			private set { this.SetProperty(value, out isActive, () => IsActive); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether [marked for repeat activation].
		/// </summary>
		/// <value>
		///   <c>true</c> if [marked for repeat activation]; otherwise, <c>false</c>.
		/// </value>
		public Boolean IsReactivated
		{
			get { return _IsReactivated; }
			set
			{
				_IsReactivated = value;
				RaisePropertyChanged(() => IsReactivated);
			}
		}

		/// <summary>
		/// Determines whether the key is equal to that of the part.
		/// </summary>
		/// <param name="key">The key.</param>
		public Boolean HasKey(Object key)
			=> KeyOperations.IsKeyEqual(Key, key);
		#endregion
		#region internal api

		/// <summary>
		/// Returns false as soon as the manager or the view model refuses; the view model is asked
		/// only when the manager allows it.
		/// </summary>
		internal Boolean CanDeactivate()
		{
			// Requires the part to be attached to a use case, because UseCase.Manager is
			// dereferenced below.
			ThrowIfNotReady();

			// UseCase Manager can intercept the call.
			//	-> if this returns false return false
			if (UseCase.Manager.NotifyCanDeactivatePart(this) == false)
				return false;

			// if the part has a ViewModel and it's an instance of IViewModelActivation
			// call CanDeacvitate on it.
			if (ViewModel != null)
			{
				var viewModelActivation = ViewModel as IViewModelActivation;
				if ((viewModelActivation != null) &&
					(viewModelActivation.CanDeactivate(this) == false))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Order matters: the view model and manager are told while ViewModel is still set, and
		/// only afterwards is the view model dropped so the next Activate resolves a fresh
		/// instance.
		/// </summary>
		internal void Deactivate()
		{
			ThrowIfNotReady();

			// Inform the ViewModel that we are being deactivated.
			var isAware = ViewModel as IViewModelActivation;
			if (isAware != null)
				isAware.Deactivate(this);

			// Notify the manager that the part has been deactivated.
			UseCase.Manager.NotifyDeactivatePart(this);

			IsActive = false;
			// Clearing the reference forces ServiceLocator to be asked again on the next
			// activation.
			ViewModel = null;

			// Raised explicitly in addition to the setter so listeners see the change even if
			// SetProperty did not notify.
			RaisePropertyChanged(() => IsActive);

			// always reset the reactivation flag at the end of Deactivate().
			IsReactivated = false;
		}

		internal void Activate()
		{
			ThrowIfNotReady();

			// Must run before IsActive is set: a part activated while already active is flagged as
			// reactivated, e.g. Activate then Activate gives IsReactivated false, then true.
			IsReactivated = IsActive;

			// Set before resolving and notifying so the view model and manager already observe the
			// part as active.
			IsActive = true;

			// resolve the viewmodel if present.
			if (ViewModel == null && viewmodelType != null)
				ViewModel = ServiceLocator.Current.GetInstance(viewmodelType);

			// inform the viewmodel we are being activated.
			var isAware = ViewModel as IViewModelActivation;
			if (isAware != null)
				isAware.Activate(this);

			// The manager is notified after the view model, so diagnostics read the final
			// IsReactivated and ViewModel values.
			UseCase.Manager.NotifyActivatePart(this);

			RaisePropertyChanged(() => IsActive);
		}

		/// <summary>
		/// Called when the part is put into a use case; until then ThrowIfNotReady throws for every
		/// lifecycle call.
		/// </summary>
		void IUseCasePartInternal.SetUseCase(UseCase usecase)
		{
			this.UseCase = usecase;
		}

		/// <summary>
		/// Base parts register no view; only the view-typed subclass adds a region view.
		/// </summary>
		internal virtual void RegisterView(RegionManager manager, UseCase usecase)
		{
		}
		#endregion
		#region privates/protected

		/// <summary>
		/// Checks the part first, then delegates to the owning use case's own readiness check.
		/// </summary>
		void ThrowIfNotReady()
		{
			if (UseCase == null)
				throw new InvalidOperationException("UseCasePart not in tree.");

			UseCase.ThrowIfNotReady();
		}
		#endregion
	}

	/// <summary>
	/// Defines a use case part
	/// </summary>
	/// <typeparam name="TViewModel">The type of the viewmodel.</typeparam>
	/// <seealso cref="This.Modularity.UseCasePart" />
	public class UseCasePart<TViewModel> : UseCasePart
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePart{TViewModel}"/> class.
		/// </summary>
		/// <param name="partKey">The key of the part (it is unique within a usecase).</param>
		public UseCasePart(Object partKey)
			: base(typeof(TViewModel), partKey)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePart{TViewModel}"/> class.
		/// </summary>
		public UseCasePart()
			: base(typeof(TViewModel))
		{
		}
	}

	/// <summary>
	/// Defines a use case part
	/// </summary>
	/// <typeparam name="TViewModel">The type of the viewmodel.</typeparam>
	/// <typeparam name="TView">The type of the view.</typeparam>
	public class UseCasePart<TViewModel, TView> : UseCasePart<TViewModel>
	{
		/// <summary>
		/// Never null once constructed; both constructors guard it.
		/// </summary>
		private Object regionKey;

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePart{TViewModel,TView}"/> class.
		/// </summary>
		/// <param name="partKey">The key of the part (it is unique within a usecase).</param>
		/// <param name="regionKey">The key of the region used to visualize the part.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="regionKey"/></exception>
		public UseCasePart(Object partKey, Object regionKey)
			: base(partKey)
		{
			Guard.ThrowArgumentNullException(regionKey, nameof(regionKey));

			this.regionKey = regionKey;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePart{TViewModel, TView}"/> class.
		/// </summary>
		/// <param name="regionKey">The key of the region used to visualize the part.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="regionKey"/></exception>
		public UseCasePart(Object regionKey)
		{
			Guard.ThrowArgumentNullException(regionKey, nameof(regionKey));

			this.regionKey = regionKey;
		}

		/// <summary>
		/// The region view is keyed by region, use case key and part key, so the same part in two
		/// use case instances yields distinct views.
		/// </summary>
		internal override void RegisterView(RegionManager manager, UseCase usecase)
		{
			Guard.ThrowArgumentNullException(manager, nameof(manager));
			Guard.ThrowArgumentNullException(usecase, nameof(usecase));

			manager.Add(new RegionView<TView>(regionKey, usecase.Key, Key));
		}
	}
}
