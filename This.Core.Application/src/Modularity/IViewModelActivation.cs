/*
 * Activates and deactivates per use case part, with a CanDeactivate check.
 */
namespace This.Modularity
{
    public interface IViewModelActivation
    {
        void Activate(UseCasePart part);
        void Deactivate(UseCasePart part);
        bool CanDeactivate(UseCasePart part);
    }
}
