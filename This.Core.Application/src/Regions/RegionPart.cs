/*
 * Binds one view to one use-case part inside a region. The constructor attaches at once: it
 * activates the view, gives it the part's view model as DataContext if it has none, lets every
 * view strategy of the region manager attach and collects the items they return, and shows the
 * view in a ContentControl target. DetachView undoes these steps and then clears View, UseCasePart
 * and Region, so IsAlive turns false and the instance cannot be used again. ReattachView only
 * restores the content and reactivates the view, without running the strategies again.
 */
using System.Collections.Generic;
using System.Windows;
using This.Logging;
using This.Modularity;
using This.ViewModels;

namespace This.Regions {
    public class RegionPart : NotificationObject {
        private ILoggerFacade logger;


        public Region Region { get; private set; }
        public object View { get; private set; }
        public UseCasePart UseCasePart { get; private set; }
        /// <summary>
        /// Filled during attach from the strategies' results; each item is told to detach when the
        /// view is detached.
        /// </summary>
        public List<IViewStrategyItem> StrategyItems { get; private set; }

        public RegionPart(Region region, object view, UseCasePart part) {
            Internal.Guard.ThrowArgumentNullException(region, nameof(region));
            Internal.Guard.ThrowArgumentNullException(view, nameof(view));
            Internal.Guard.ThrowArgumentNullException(part, nameof(part));

            this.logger = LoggerManagerFacade.CreateLogger(GetType());

            this.StrategyItems = new List<IViewStrategyItem>();

            this.Region = region;
            this.AttachView(view, part);
        }
        /// <summary>
        /// True from the end of attach until detach clears the references.
        /// </summary>
        public bool IsAlive
            => this.View != null && this.UseCasePart != null;


        private void AttachView(object view, UseCasePart part) {
            this.logger.Info($"Attach view '{view?.GetType() ?? (object)"<null>"}' in region '{this.Region.Key}' for usecase '{part.UseCase.Key}' and part '{part.Key}'");

            if(view is IViewActivation activation)
                activation.Activate(part);

            // An existing DataContext is kept; only a null one gets the part's view model.
            if(view is FrameworkElement element && element.DataContext == null)
                element.DataContext = part.ViewModel;

            if(this.Region.RegionManager != null) {
                foreach(IViewStrategy viewStrategy in this.Region.RegionManager.ViewStrategies) {
                    IEnumerable<IViewStrategyItem> strategyItems = viewStrategy.AttachView(view, part);

                    // A strategy may return null to add no items.
                    if(strategyItems != null)
                        this.StrategyItems.AddRange(strategyItems);
                }
            }

            if(this.Region.Target is System.Windows.Controls.ContentControl control)
                control.Content = view;

            // View and UseCasePart are set last, so IsAlive becomes true only after the strategies
            // and content assignment have finished.
            this.View = view;
            this.UseCasePart = part;
            this.RaisePropertyChanged(nameof(this.IsAlive));
        }
        internal void DetachView() {
            this.logger.Info($"Detach view '{this.View?.GetType() ?? (object)"<null>"}' in region '{this.Region.Key}' for usecase '{this.UseCasePart.UseCase.Key}' and part '{this.UseCasePart.Key}'");

            if(this.View is IViewActivation element)
                element.Deactivate(this.UseCasePart);

            if(this.View is FrameworkElement frameworkElement)
                frameworkElement.DataContext = null;

            if(this.Region.RegionManager != null)
                this.Region.RegionManager.ViewStrategies.ForEach(strategy => strategy.DetachView(this.View, this.UseCasePart));

            // Strategy items are detached after the strategies, while UseCasePart still gives
            // access to the view model; the fields are cleared only afterwards.
            this.StrategyItems.ForEach(strategyItem => strategyItem.DetachView(this.View, this.UseCasePart.ViewModel));

            // Content is cleared only if it still holds this view, so a view placed there in the
            // meantime stays.
            if(this.Region.Target is System.Windows.Controls.ContentControl control && control.Content == this.View)
                control.Content = null;

            this.View = null;
            this.UseCasePart = null;
            // After this, DetachView and ReattachView must not be called again, since both read
            // Region and UseCasePart.
            this.Region = null;
            this.RaisePropertyChanged(nameof(this.IsAlive));
        }
        /// <summary>
        /// Views that do not implement IViewActivation can always be detached.
        /// </summary>
        internal bool CanDetachView() 
            => this.View is IViewActivation element ? element.CanDeactivate(this.UseCasePart) : true;
        internal void ReattachView() {
            this.logger.Info($"Reattach view '{this.View?.GetType() ?? (object)"<null>"}' in region '{this.Region.Key}' for usecase '{this.UseCasePart.UseCase.Key}' and part '{this.UseCasePart.Key}'");

            // Content is only reassigned when it differs from this view.
            if(this.Region.Target is System.Windows.Controls.ContentControl control && control.Content != this.View)
                control.Content = this.View;

            if(this.View is IViewActivation element)
                element.Activate(this.UseCasePart);
        }
    }
}
