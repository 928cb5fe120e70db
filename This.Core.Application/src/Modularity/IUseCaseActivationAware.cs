/*
 * Receives activation and deactivation of whole use cases and of their parts, with CanDeactivate
 * queries answering whether deactivation may proceed.
 */
namespace This.Modularity
{
    public interface IUseCaseActivationAware
    {
        void Activate(UseCase usecase);
        void Deactivate(UseCase usecase);
        bool CanDeactivate(UseCase usecase);

        void ActivatePart(UseCasePart part);
        void DeactivatePart(UseCasePart part);
        bool CanDeactivatePart(UseCasePart part);
    }
}
