/*
 * Registers a view type for a region and use case, optionally narrowed to one part key and to a
 * selector. HasPart decides whether a given use-case part gets this view, CreateView resolves the
 * view type from the manager's services, and Equals compares the view type and the three keys
 * through KeyOperations. The generic subclasses fix the view type and, in the two-type form, use
 * the view model type as part key.
 */
using System;
using This.Internal;
using This.Modularity;

namespace This.Regions {
    public class RegionView : IEquatable<RegionView> {
        public object RegionKey { get; private set; }
        public object PartKey { get; private set; }
        public object UseCaseKey { get; private set; }
        public Type ViewType { get; private set; }

        public RegionViewSelector Selector { get; set; }

        /// <summary>
        /// partKey may be null, meaning any part of the use case.
        /// </summary>
        public RegionView(object regionKey, Type viewType, object useCaseKey, object partKey) {
            Guard.ThrowArgumentNullException(regionKey, nameof(regionKey));
            Guard.ThrowArgumentNullException(viewType, nameof(viewType));
            Guard.ThrowArgumentNullException(useCaseKey, nameof(useCaseKey));

            this.ViewType = viewType;
            this.RegionKey = regionKey;
            this.UseCaseKey = useCaseKey;
            this.PartKey = partKey;
        }

        public virtual object CreateView(RegionManager manager, UseCasePart part) {
            Guard.ThrowArgumentNullException(manager, nameof(manager));
            Guard.ThrowArgumentNullException(part, nameof(part));

            // Returns null when the manager has no Services.
            return manager.Services?.GetInstance(this.ViewType);
        }
        /// <summary>
        /// A part must pass the selector, if any, match PartKey unless it is null, and belong to
        /// the same use case key. A use case with a RestrictToRegionKey also fails when that key
        /// differs from RegionKey, even if everything else matches.
        /// </summary>
        internal bool HasPart(UseCasePart part) {
            if(part == null) return false;

            if(this.Selector != null && !this.Selector.IsFor(part))
                return false;

            bool result =
                (this.PartKey == null || KeyOperations.IsKeyEqual(part.Key, this.PartKey)) &&
                part.UseCase != null && KeyOperations.IsKeyEqual(part.UseCase.Key, this.UseCaseKey);
            if(result && part.UseCase.RestrictToRegionKey != null && !KeyOperations.IsKeyEqual(part.UseCase.RestrictToRegionKey, this.RegionKey))
                result = false;

            return result;
        }

        /// <summary>
        /// Selector is not part of equality.
        /// </summary>
        public bool Equals(RegionView other) {
            if(other == null) return false;
            
            return other.ViewType == this.ViewType &&
                KeyOperations.IsKeyEqual(other.RegionKey, this.RegionKey) &&
                KeyOperations.IsKeyEqual(other.UseCaseKey, this.UseCaseKey) &&
                KeyOperations.IsKeyEqual(other.PartKey, this.PartKey);
        }
    }



    /// <summary>
    /// Fixes the view type to TView.
    /// </summary>
    public class RegionView<TView> : RegionView {
        public RegionView(object regionKey, object useCaseKey, object useCasePartKey)
            : base(regionKey, typeof(TView), useCaseKey, useCasePartKey) {
        }
    }

    /// <summary>
    /// Ein Regionenview-Typ, der den View mit einem VM verknüft
    /// </summary>
    public class RegionView<TView, TViewModel> : RegionView {
        /// <summary>
        /// The view model type serves as part key, so HasPart only accepts parts whose key
        /// KeyOperations treats as equal to typeof(TViewModel).
        /// </summary>
        public RegionView(object regionKey, object useCaseKey)
            : base(regionKey, typeof(TView), useCaseKey, typeof(TViewModel)) {
        }
    }
}
