/*
 * Declares view activation per use case part and a view-attaching strategy: AttachView returns
 * items, each of which can later detach the view together with a view model.
 */
using System.Collections.Generic;
using This.Modularity;

namespace This.Regions
{
    public interface IViewActivation
    {
        void Activate(UseCasePart part);
        void Deactivate(UseCasePart part);
        bool CanDeactivate(UseCasePart part);
    }

    public interface IViewStrategy
    {
        IEnumerable<IViewStrategyItem> AttachView(object view, UseCasePart part);
        void DetachView(object view, UseCasePart part);
    }

    public interface IViewStrategyItem
    {
        void DetachView(object view, object viewmodel);
    }
}
