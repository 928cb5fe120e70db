using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using This.Internal;
using This.Modularity;

namespace This.Regions
{
    /// <summary>
    ///     Region
    /// </summary>
    public class Region
    {
        /// <summary>
        /// Live parts, one per attached view. Parts leave this list only through DetachPart, which
        /// moves them into the lifetime list.
        /// </summary>
        private readonly ObservableCollection<RegionPart> regionsParts;
        /// <summary>
        /// Views already detached, held in the lifetime list until CollectChildren finds them no
        /// longer alive.
        /// </summary>
        private readonly ObservableCollection<RegionPartLifetime> lifetimeRegionsParts;
        /// <summary>
        /// Weak so the region does not keep its element alive. Once the element is collected,
        /// IsAlive turns false and the manager retires the region.
        /// </summary>
        private WeakReference targetRef;

        /// <summary>
        ///     Constructs a new region instance.
        /// </summary>
        /// <param name="regionManager">The owning region manager.</param>
        /// <param name="regionKey">The key of the region.</param>
        /// <param name="target">The target view.</param>
        public Region(RegionManager regionManager, object regionKey, DependencyObject target)
        {
            Guard.ThrowArgumentNullException(regionKey, nameof(regionKey));
            Guard.ThrowArgumentNullException(target, nameof(target));
            Guard.ThrowArgumentNullException(regionManager, nameof(regionManager));

            targetRef = new WeakReference(target);

            RegionManager = regionManager;
            Key = regionKey;
            regionsParts = new ObservableCollection<RegionPart>();
            RegionsParts = new ReadOnlyObservableCollection<RegionPart>(regionsParts);
            lifetimeRegionsParts = new ObservableCollection<RegionPartLifetime>();
            LifetimeRegionsParts = new ReadOnlyObservableCollection<RegionPartLifetime>(lifetimeRegionsParts);
        }

        /// <summary>
        ///     Gets identifier of the region.
        /// </summary>
        public object Key { get; private set; }
        /// <summary>
        ///     Gets region manager
        /// </summary>
        public RegionManager RegionManager { get; private set; }
        /// <summary>
        ///     Gets the reference to the region parts
        /// </summary>
        public ReadOnlyObservableCollection<RegionPart> RegionsParts { get; private set; }
        /// <summary>
        ///     Gets the life time region parts
        /// </summary>
        public ReadOnlyObservableCollection<RegionPartLifetime> LifetimeRegionsParts { get; private set; }

        /// <summary>
        ///     Gets if living of targetref
        /// </summary>
        public bool IsAlive => targetRef.IsAlive;

        /// <summary>
        ///     Gets if there are some alive region parts that are not collected
        /// </summary>
        public bool WaitForCollect => lifetimeRegionsParts.Count > 0;
        /// <summary>
        /// Set by the manager when it moves this region to its lifetime regions. A region there is
        /// freed once it has no pending lifetimes and its element is gone.
        /// </summary>
        internal bool IsOnlyWait { get; set; }

        /// <summary>
        ///     Gets the reference to the target dependency object
        /// </summary>
        /// <value>The target.</value>
        public DependencyObject Target
        {
            get
            {
                // IsAlive is checked first, but the target may still be collected between the two
                // calls, so callers must handle null either way.
                if (targetRef.IsAlive) return (DependencyObject)targetRef.Target;

                return null;
            }
        }

        /// <summary>
        /// Every attach raises RegionChanged, so handlers see each view as it is added.
        /// </summary>
        internal void AttachView(object view, UseCasePart part)
        {
            RegionPart regionPart = new RegionPart(this, view, part);
            regionsParts.Add(regionPart);
            RegionManager.RaiseRegionChanged(this);
        }

        /// <summary>
        /// Detaches every part and then raises RegionChanged only once. The list is copied because
        /// DetachPart removes entries from regionsParts while it runs.
        /// </summary>
        internal void DetachView()
        {
            List<RegionPart> detachList = regionsParts.ToList();
            detachList.ForEach(DetachPart);
            RegionManager.RaiseRegionChanged(this);
        }

        /// <summary>
        /// A part that belongs to another region, or is already detached, is rejected rather than
        /// ignored.
        /// </summary>
        internal void DetachView(RegionPart part)
        {
            if (!regionsParts.Contains(part)) throw new System.IndexOutOfRangeException(nameof(part));
            DetachPart(part);
            RegionManager.RaiseRegionChanged(this);
        }

        /// <summary>
        /// Yields nothing for a null part. It iterates a snapshot, so callers may detach parts
        /// while enumerating.
        /// </summary>
        internal IEnumerable<RegionPart> GetRegionParts(UseCasePart part)
        {
            if (part == null) yield break;
            foreach (RegionPart item in regionsParts.ToList())
                if (item.UseCasePart != null && item.UseCasePart.Equals(part)) yield return item;
        }

        /// <summary>
        /// Only drops lifetimes whose view and view model are both reported dead. The copy lets
        /// items be removed while iterating.
        /// </summary>
        internal void CollectChildren()
        {
            foreach (RegionPartLifetime item in lifetimeRegionsParts.Where(l => !l.IsAlive).ToList())
            {
                lifetimeRegionsParts.Remove(item);
            }
        }

        public override string ToString()
        {
            return $"[{Key} {(IsAlive ? "Alive" : "Dead")}]";
        }

        private void DetachPart(RegionPart part)
        {
            if (part == null) return;
            // The lifetime is taken before part.DetachView runs, while View and ViewModel are
            // still read from the part.
            RegionPartLifetime lifetime =
            new RegionPartLifetime(part.View, part.UseCasePart?.ViewModel);
            part.DetachView();
            regionsParts.Remove(part);
            // Adding the lifetime makes WaitForCollect true, so a retired region is kept until
            // this view has been collected.
            lifetimeRegionsParts.Add(lifetime);
        }
    }
}
