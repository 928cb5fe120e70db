/*
 * Base class for activation observers. Each public call for a use case or part forwards to a
 * protected virtual hook. By default the hooks do nothing and both checks allow deactivation, so a
 * subclass overrides only the hooks it needs.
 */
using This.ViewModels;

namespace This.Modularity
{
	public class UseCaseActivationAware : NotificationObject, IUseCaseActivationAware
	{
		/// <summary>
		/// Returning false vetoes deactivation, since the manager refuses as soon as any observer
		/// says false.
		/// </summary>
		protected virtual bool OnCanDeactivate(UseCase usecase)
		{
			return true;
		}

		protected virtual void OnActivate(UseCase usecase)
		{
		}

		protected virtual void OnDeactivate(UseCase usecase)
		{
		}

		protected virtual bool OnCanDeactivatePart(UseCasePart part)
		{
			return true;
		}

		protected virtual void OnActivatePart(UseCasePart part)
		{
		}

		protected virtual void OnDeactivatePart(UseCasePart part)
		{
		}

		public void Activate(UseCase usecase)
		{
			OnActivate(usecase);
		}

		public void Deactivate(UseCase usecase)
		{
			OnDeactivate(usecase);
		}

		public bool CanDeactivate(UseCase usecase)
		{
			return OnCanDeactivate(usecase);
		}

		public void ActivatePart(UseCasePart part)
		{
			OnActivatePart(part);
		}

		public void DeactivatePart(UseCasePart part)
		{
			OnDeactivatePart(part);
		}

		public bool CanDeactivatePart(UseCasePart part)
		{
			return OnCanDeactivatePart(part);
		}
	}
}
