/*
 * Internal hooks to set a use case's manager and register its views.
 */
using This.Regions;

namespace This.Modularity
{
    internal interface IUseCaseInternal
    {
        void SetManager(UseCaseManager manager);
        void RegisterViews(UseCaseManager manager, RegionManager regionManager);
    }
}
