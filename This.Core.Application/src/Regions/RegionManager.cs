using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using This.Internal;
using This.Logging;
using This.Modularity;
using This.ServiceLocation;

namespace This.Regions
{
    /// <summary>
    ///     RegionManager
    /// </summary>
    public class RegionManager : IUseCaseActivationAware
    {
        private ILoggerFacade logger;
        private List<IRegionManagerEventHandler> eventHandler;
        private ObservableCollection<Region> regions;
        private ObservableCollection<Region> lifetimeRegions;
        private ObservableCollection<RegionView> regionViews;
        /// <summary>
        /// Always assign through UseCaseManager, so the activation observer and the back reference
        /// stay in sync.
        /// </summary>
        private UseCaseManager _UseCaseManager;

        /// <summary>
        ///     Gets the registered regions
        /// </summary>
        public ReadOnlyObservableCollection<Region> Regions { get; private set; }
        /// <summary>
        ///     Gets the registered regionviews
        /// </summary>
        public ReadOnlyObservableCollection<RegionView> RegionViews { get; private set; }
        /// <summary>
        ///     Gets the life time regions
        /// </summary>
        public ReadOnlyObservableCollection<Region> LifetimeRegions { get; private set; }

        /// <summary>
        ///     Gets or sets the view strategies
        /// </summary>
        public List<IViewStrategy> ViewStrategies { get; private set; }
        public IServiceLocator Services { get; set; }

        public RegionManager()
        {
            logger = LoggerManagerFacade.CreateLogger(GetType());
            eventHandler = new List<IRegionManagerEventHandler>();
            ViewStrategies = new List<IViewStrategy>();
            ViewStrategies.Add(new CommandBindingViewStrategy());

            regions = new ObservableCollection<Region>();
            lifetimeRegions = new ObservableCollection<Region>();
            regionViews = new ObservableCollection<RegionView>();
            Regions = new ReadOnlyObservableCollection<Region>(regions);
            RegionViews = new ReadOnlyObservableCollection<RegionView>(regionViews);
            LifetimeRegions = new ReadOnlyObservableCollection<Region>(lifetimeRegions);
            Services = ServiceLocator.Current;
            // Resolving UseCaseManager in the constructor registers this manager for part
            // activation straight away. It needs ServiceLocator.Current to be set before
            // construction.
            UseCaseManager = Services.GetInstance<UseCaseManager>();
        }

        public UseCaseManager UseCaseManager
        {
            get { return _UseCaseManager; }
            set
            {
                // Unregister from the old manager first, otherwise it would keep raising
                // activation calls into this instance.
                if (_UseCaseManager != null) _UseCaseManager.UnregisterActivationObserver(this);
                _UseCaseManager = value;
                if (_UseCaseManager != null)
                {
                    _UseCaseManager.RegisterActivationObserver(this);
                    _UseCaseManager.RegionManager = this;
                }

                OnUseCaseManagerChanged();
            }
        }

        private void OnUseCaseManagerChanged()
        {
        }

        /// <summary>
        ///     Gets the region key of the region target.
        /// </summary>
        /// <param name="regionTarget">The region target.</param>
        /// <returns>The dependency object region key specified by the user.</returns>
        public static object GetRegionKey(DependencyObject regionTarget)
        {
            Guard.ThrowArgumentNullException(regionTarget, nameof(regionTarget));
            return regionTarget.GetValue(RegionKeyProperty);
        }

        /// <summary>
        ///     Sets the region key of the region target.
        /// </summary>
        /// <param name="regionTarget">The region target.</param>
        /// <param name="regionName">The region key to set.</param>
        public static void SetRegionKey(DependencyObject regionTarget, object regionName)
        {
            Guard.ThrowArgumentNullException(regionTarget, nameof(regionTarget));
            regionTarget.SetValue(RegionKeyProperty, regionName);
        }

        /// <summary>
        ///     Identifies the RegionKey attached property
        /// </summary>
        public static readonly DependencyProperty RegionKeyProperty =
            DependencyProperty.RegisterAttached(
                "RegionKey",
                typeof(object),
                typeof(RegionManager),
                new PropertyMetadata(null, OnSetRegionKey));

        /// <summary>
        ///     Callback for when the RegionKey attached property is changed.
        /// </summary>
        /// <param name="element">The DependencyObject for which the key is changed.</param>
        /// <param name="args">Event Arguments</param>
        /// <remarks>
        ///     When the RegionKey property is changed outside of design mode, a region is created
        ///     for the element by the current region manager.
        /// </remarks>
        private static void OnSetRegionKey(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            // Designers skip region creation, because it depends on the service locator and the
            // use case manager.
            if (!SystemInfo.IsInDesignMode(element))
            {
                CreateRegionFromAttachedProperty(args.NewValue, element);
            }
        }

        private static void CreateRegionFromAttachedProperty(object regionKey, DependencyObject target)
        {
            IServiceLocator resolver = ServiceLocator.Current;
            // The attached property callback is static, so the region manager is taken from the
            // locator. The previous region with the same key is replaced.
            RegionManager regionManager = ServiceLocator.Current.GetInstance<RegionManager>();
            regionManager.CreateRegion(regionKey, target);
        }

        #region RegisterEventHandler
        /// <summary>
        ///     Register handler for Region changed event
        /// </summary>
        /// <param name="handler">Event handler</param>
        public void RegisterEventHandler(IRegionManagerEventHandler handler)
        {
            #region Guards

            // A handler that is already registered is not added again, so it is called once per
            // change.
            Guard.ThrowArgumentNullException(handler);
            #endregion
            if (!eventHandler.Contains(handler)) eventHandler.Add(handler);
        }

        /// <summary>
        ///     Unregister handler for Region changed event
        /// </summary>
        /// <param name="handler">Event handler</param>
        public void UnregisterEventHandler(IRegionManagerEventHandler handler)
        {
            #region Guards

            Guard.ThrowArgumentNullException(handler);
            #endregion
            if (eventHandler.Contains(handler)) eventHandler.Remove(handler);
        }

        internal void RaiseRegionChanged(Region region)
        {
            #region Guards

            Guard.ThrowArgumentNullException(region);
            #endregion
            // Handlers run in the order they were registered, and an exception thrown by one stops
            // the rest.
            eventHandler.ForEach(r => r.RegionChanged(region));
        }
        #endregion

        #region Get
        /// <summary>
        ///     Finds a region by its specified key.
        /// </summary>
        /// <param name="key">The key of the region.</param>
        /// <returns>The specified region or <see langword="null" /> if no corresponding region is found.</returns>
        public Region GetRegion(object key)
        {
            // Returns the first region whose key is equal. It can still return a region whose
            // element has died, because RefreshCollections has not yet dropped it.
            return key == null ? null : Regions.FirstOrDefault(r => IsRegionKeyEqual(r.Key, key));
        }
        #endregion

        #region RegisterTypes

        public void RegisterTypes()
        {
            RegisterTypes(AppDomain.CurrentDomain.GetAssemblies());
        }

        public void RegisterTypes(IEnumerable<UseCase> forUseCases)
        {
            RegisterTypes(forUseCases, AppDomain.CurrentDomain.GetAssemblies());
        }

        /// <summary>
        ///     Finds and registers all region view types for a given use cases
        /// </summary>
        /// <param name="forUseCases">List of use case for which the search should be restricted.</param>
        /// <param name="assemblies">List of assemblies to look into for the types</param>
        public void RegisterTypes(IEnumerable<UseCase> forUseCases, IEnumerable<Assembly> assemblies)
        {
            #region Guards

            Guard.ThrowArgumentNullException(forUseCases);
            Guard.ThrowArgumentNullException(assemblies);
            #endregion
            List<UseCase> filter = forUseCases.ToList();

            // A type is kept only for attributes whose use case key matches one of the given use
            // cases. Types with no RegionViewAttribute are dropped.
            var listRegionViews = from a in
                                      ReflectionOperations.GetTypes(logger, assemblies).Select(t => new
                                      {
                                          t,
                                          attributes = t.GetCustomAttributes(
                                              typeof(RegionViewAttribute), true)
                                      })
                                  where a.attributes != null && a.attributes.Length > 0
                                  from i in a.attributes.Cast<RegionViewAttribute>()
                                  let foundUseCase = i.UseCaseKey != null
                                      ? filter.FirstOrDefault(f => KeyOperations.IsKeyEqual(f.Key, i.UseCaseKey))
                                      : null
                                  where foundUseCase != null
                                  select new { Type = a.t, Attribute = i, UseCase = foundUseCase };

            foreach (var ri in listRegionViews)
            {
                #region Validate
                // Attributes without a use case or region key cannot be placed, so they are
                // skipped rather than rejected.
                if (ri.Attribute.UseCaseKey == null || ri.Attribute.RegionKey == null) continue;
                #endregion
                Add(new RegionView(ri.Attribute.RegionKey, ri.Type, ri.UseCase.Key, ri.Attribute.UseCasePartKey));
            }
        }

        /// <summary>
        ///     Finds and registers all region view types
        /// </summary>
        /// <param name="assemblies">List of assemblies to look into for the types</param>
        public void RegisterTypes(IEnumerable<Assembly> assemblies)
        {
            #region Guards

            Guard.ThrowArgumentNullException(assemblies, "assemblies");
            #endregion
            var listRegionViews = from a in
                                      ReflectionOperations.GetTypes(logger, assemblies).Select(t => new
                                      {
                                          t,
                                          attributes = t.GetCustomAttributes(
                                              typeof(RegionViewAttribute), true)
                                      })
                                  where a.attributes != null && a.attributes.Length > 0
                                  select new { Type = a.t, Attributes = a.attributes.Cast<RegionViewAttribute>() };

            foreach (var ri in listRegionViews)
            {
                foreach (RegionViewAttribute attribute in ri.Attributes)
                {
                    #region Validate
                    if (attribute.UseCaseKey == null || attribute.RegionKey == null) continue;
                    #endregion
                    Add(new RegionView(attribute.RegionKey, ri.Type, attribute.UseCaseKey, attribute.UseCasePartKey));
                }
            }
        }
        #endregion

        #region PerformCollect
        /// <summary>
        ///     Performs a collect operation to release dead regions and collected region parts
        /// </summary>
        public void Collect()
        {
            // Retired regions are freed first, then every remaining region drops its collected
            // lifetimes. A null key replaces no region.
            RefreshCollections(null);
            CollectChildren();
        }

        #endregion

        #region Create Views
        /// <summary>
        ///     Adds the region view.
        /// </summary>
        /// <param name="regionView">The regionView to add.</param>
        public void Add(RegionView regionView)
        {
            #region Guards
            Guard.ThrowArgumentNullException(regionView, "regionView");
            #endregion
            // Duplicates are ignored by Equals. Even so, the view is connected again to a live
            // region whose part is active.
            if (!regionViews.Any(v => v.Equals(regionView))) regionViews.Add(regionView);
            Region region = FindRegion(regionView);
            if (region != null) OnConnectRegion(region, regionView);
        }

        /// <summary>
        ///     Creates and connects the specified region.
        /// </summary>
        /// <param name="regionKey">The key of the region being created.</param>
        /// <param name="target">The target view that is going to be the root visual of the Region.</param>
        public void CreateRegion(object regionKey, DependencyObject target)
        {
            // The constructor throws for a null key or target before any state changes.
            Region region = new Region(this, regionKey, target);
            // An older region with the same key is retired before the new one is added, so the new
            // one is the only live match.
            RefreshCollections(region.Key);
            regions.Add(region);
            OnConnectRegion(region);
            RaiseRegionChanged(region);
            CollectChildren();
        }

        private void OnConnectRegion(Region region)
        {
            // Only the first region view with an active part is connected, so at most one view is
            // attached when a region is created.
            var assoc = FindRegionViews(region)
                .Select(rv => new { rv, part = FindPart(rv) })
                .Where(a => a.part != null)
                .Select(a => new { Part = a.part, RegionView = a.rv })
                .FirstOrDefault();
            if (assoc != null) OnConnectRegion(region, assoc.RegionView, assoc.Part);
        }

        private void OnConnectRegion(Region region, RegionView regionView)
        {
            UseCasePart part = FindPart(regionView);

            if (part != null) OnConnectRegion(region, regionView, part);
        }

        private void OnConnectRegion(Region region, RegionView regionView, UseCasePart part)
        {
            #region Guards
            Guard.ThrowArgumentNullException(region, "region");
            Guard.ThrowArgumentNullException(regionView, "regionView");
            Guard.ThrowArgumentNullException(part, "part");
            #endregion
            object view = regionView.CreateView(this, part);

            // A region view may decline to create a view, and then nothing is attached.
            if (view == null) return;

            OnConnectRegion(region, part, view);
        }

        private void OnConnectRegion(Region region, UseCasePart part, object view)
        {
            #region Guards
            Guard.ThrowArgumentNullException(region, "region");
            Guard.ThrowArgumentNullException(view, "view");
            Guard.ThrowArgumentNullException(part, "part");
            #endregion
            region.AttachView(view, part);
        }
        #endregion

        #region Collect

        private void RefreshCollections(object regionKey)
        {
            // Free when dead
            foreach (Region item in lifetimeRegions.Where(i => !i.WaitForCollect && !i.IsAlive).ToList())
            {
                lifetimeRegions.Remove(item);
            }

            // Free when dead or replaced by a region with the same key
            foreach (Region region in regions.Where(r => !r.IsAlive || regionKey != null && IsRegionKeyEqual(r.Key, regionKey)).ToList())
            {
                region.DetachView();
                regions.Remove(region);
                region.IsOnlyWait = true;
                lifetimeRegions.Add(region);
                RaiseRegionChanged(region);
            }
        }

        private void CollectChildren()
        {
            foreach (Region item in regions) item.CollectChildren();
            foreach (Region item in lifetimeRegions) item.CollectChildren();
        }
        #endregion
        #region Interface IUseCaseActivationAware

        void IUseCaseActivationAware.Activate(UseCase usecase)
        {
        }

        void IUseCaseActivationAware.Deactivate(UseCase usecase)
        {
        }

        bool IUseCaseActivationAware.CanDeactivate(UseCase usecase)
        {
            return true;
        }

        void IUseCaseActivationAware.ActivatePart(UseCasePart part)
        {
            IEnumerable<RegionView> rvs = FindRegionViews(part);
            if (rvs == null) return;

            foreach (RegionView rv in rvs)
            {
                Region re = FindRegion(rv);
                if (re == null) continue;
                // Inside the loop, a part that has stopped being active attaches nothing.
                if (!part.IsActive) continue;
                logger.Info($"Attaching view for use case [{part.UseCase.Key}] to region [{re.Key}]");
                #region Reactivation

                // A reactivated part reattaches its existing region parts instead of creating new
                // views. It does this once per matching region view, so the same part may be
                // reattached more than once.
                if (part.IsReactivated)
                {
                    IEnumerable<RegionPart> parts = FindRegionParts(part);
                    foreach (RegionPart rp in parts) rp.ReattachView();
                }
                #endregion
                else OnConnectRegion(re, rv, part);
            }
        }

        void IUseCaseActivationAware.DeactivatePart(UseCasePart part)
        {
            // Snapshot, since DetachView removes parts from the region being enumerated.
            foreach (RegionPart rp in FindRegionParts(part).ToList())
            {
                #region Validate
                if (rp.Region == null) throw new System.InvalidOperationException("Region part already detached.");
                #endregion
                logger.Info(
                   $"Detached view for use case [{part.UseCase.Key}] from region [{rp.Region.Key}]");

                rp.Region.DetachView(rp);
            }
        }

        bool IUseCaseActivationAware.CanDeactivatePart(UseCasePart part)
        {
            IEnumerable<RegionPart> parts = FindRegionParts(part);
            // A single region part that refuses to detach blocks the deactivation of the whole
            // part.
            if (parts.Any(r => !r.CanDetachView())) return false;
            return true;
        }
        #endregion
        /// <summary>
        ///     Checks if regionkey of a region and regionkey of a regionview are equal.
        /// </summary>
        /// <param name="regionKey1"></param>
        /// <param name="regionKey2"></param>
        /// <returns></returns>
        public static bool IsRegionKeyEqual(object regionKey1, object regionKey2)
        {
            // Null never equals anything, even another null. This means unkeyed regions and views
            // never match.
            if (regionKey1 == null || regionKey2 == null) return false;
            return regionKey1.Equals(regionKey2);
        }

        /// <summary>
        ///     Finds all region parts for a usecasepart
        /// </summary>
        /// <param name="part"></param>
        /// <returns></returns>
        public IEnumerable<RegionPart> FindRegionParts(UseCasePart part)
        {
            // Returns null, not an empty sequence, for a null part. The deactivation paths do not
            // check for it, so a null part would throw there.
            if (part == null) return null;
            // Only live regions are searched. Parts in retired regions have already been detached.
            return regions.SelectMany(r => r.GetRegionParts(part));
        }

        private Region FindRegion(RegionView regionView)
        {
            if (regionView == null) return null;
            // Dead regions are skipped, so views are never attached to a collected element.
            return Regions.Where(r => r.IsAlive).FirstOrDefault(r => IsRegionKeyEqual(r.Key, regionView.RegionKey));
        }

        private IEnumerable<RegionView> FindRegionViews(Region region)
        {
            if (region == null) return null;
            return RegionViews.Where(v => IsRegionKeyEqual(v.RegionKey, region.Key));
        }

        private UseCasePart FindPart(RegionView regionView)
        {
            if (regionView == null) return null;
            if (UseCaseManager == null) return null;
            UseCasePart part = UseCaseManager.FindActivePart(regionView.UseCaseKey, regionView.PartKey);
            // A selector can veto an active part. The view is then treated as having no part to
            // attach.
            if (regionView.Selector != null && part != null && !regionView.Selector.IsFor(part)) return null;
            return part;
        }

        /// <summary>
        /// Finds all region views for a usecasepart
        /// </summary>
        /// <param name="part"></param>
        /// <returns></returns>
        internal IEnumerable<RegionView> FindRegionViews(UseCasePart part)
        {
            if (part == null) return null;
            return regionViews.Where(r => r.HasPart(part));
        }

    }
}
