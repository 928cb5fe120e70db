/*
 * Builds the Regions tab of the activation diagnostics panel as a second extension tree. Its top
 * level joins the region manager's current regions with its lifetime regions, and each region
 * lists its current parts and lifetime records. InitRegions, called by the constructor, sets up
 * the node descriptors, the filter, auto-expansion and selection, while OnActivateRegions and
 * OnDeactivateRegions fill and empty the tree. Region change events and the garbage collector
 * command refresh Name, Mode and IsCollected. The Mode value also marks lines in the text that
 * OnCopyToClipboardRegions copies.
 */
using System.Windows.Controls;
using System.Text;
using System.Collections.Generic;
using DD = This.Data;
using This.Data;
using This.Internal;
using This.Regions;
using This.ServiceLocation;

namespace This.Modularity.Diagnostics
{
    public partial class ActivationDiagnosticsViewModel
    {
        #region static data

        /// <summary>
        /// A counter that goes up with every header built, so the same item gets a new number each
        /// time its name is refreshed.
        /// </summary>
        private static long id = 1;

        #endregion

        #region public methods

        /// <summary>
        /// None adds no mark; WaitForCollect is written as "GCW: " and Collected as "Collected: "
        /// in the copied text.
        /// </summary>
        public enum ItemMode { None, WaitForCollect, Collected }

        public DD.ObjectExtensionCollection Regions { get; private set; }

        protected void InitRegions()
        {
            // Create Region extension
            var regionExtension = new DD.ObjectExtensionDescriptor<Region>();
            // Name is computed again on each refresh, so a header that ends in a number takes a
            // fresh one from id each time.
            regionExtension.ExtendsWithProperty("Name", i => GetHeader(i));
            regionExtension.ExtendsWithProperty("Mode", i => GetMode(i));
            regionExtension.ExtendsWithProperty("ItemType", i => "Region");
            // The region's child list joins its current parts with its lifetime records, so
            // entries whose views are gone still show up.
            regionExtension.ExtendsWithChildren("Kids", i => new DD.CompositeCollection<object>(i.RegionsParts, i.LifetimeRegionsParts));
            // IsCollected is true once the region is no longer alive; parts and lifetime records
            // below use the same rule.
            regionExtension.ExtendsWithProperty("IsCollected", i => !i.IsAlive);
            regionExtension.ExtendsAsExpandable();
            regionExtension.ExtendsAsSelectable();

            // Create RegionPart extension
            var regionPartExtension = new DD.ObjectExtensionDescriptor<RegionPart>();
            regionPartExtension.ExtendsWithProperty("Name", i => GetHeader(i));
            regionPartExtension.ExtendsWithProperty("Mode", i => GetMode(i));
            regionPartExtension.ExtendsWithProperty("ItemType", i => "RegionPart");
            // A null child list makes each region part a leaf node.
            regionPartExtension.ExtendsWithChildren<RegionPart, IEnumerable<object>>("Kids", i => null);
            regionPartExtension.ExtendsWithProperty("IsCollected", i => !i.IsAlive);
            regionPartExtension.ExtendsAsExpandable();
            regionPartExtension.ExtendsAsSelectable();

            // Create RegionPartLifetime extension
            var regionPartLifetimeExtension = new DD.ObjectExtensionDescriptor<RegionPartLifetime>();
            regionPartLifetimeExtension.ExtendsWithProperty("Name", i => GetHeader(i));
            regionPartLifetimeExtension.ExtendsWithProperty("Mode", i => GetMode(i));
            regionPartLifetimeExtension.ExtendsWithProperty("ItemType", i => "RegionPartLifetime");
            regionPartLifetimeExtension.ExtendsWithChildren<RegionPartLifetime, IEnumerable<object>>("Kids", i => null);
            regionPartLifetimeExtension.ExtendsWithProperty("IsCollected", i => !i.IsAlive);
            regionPartLifetimeExtension.ExtendsAsExpandable();
            regionPartLifetimeExtension.ExtendsAsSelectable();

            // Initialize Regions collection
            var collection = new DD.ObjectExtensionCollection();
            collection.ExtendsWith(regionExtension);
            collection.ExtendsWith(regionPartExtension);
            collection.ExtendsWith(regionPartLifetimeExtension);
            // OnRegionFilter hides only the panel's own regions.
            collection.Filter<object>(OnRegionFilter);
            // AutoExpand returns true for every node, so the region tree opens fully as it is
            // built.
            regionExpander = collection
                .ExpandedChanged<object>()
                .WithTree()
                .AutoExpand(i => true)
                .Editor();
            // Selection goes to the same OnSelectionChanged as the use case tree, which highlights
            // the views of a selected Region or RegionPart.
            regionelector = collection
                .SelectionChanged<object>(OnSelectionChanged)
                .Editor();
            this.Regions = collection;
        }

        protected void OnActivateRegions(UseCasePart part)
        {
            // The regions come from the region manager the service locator returns, not from the
            // manager of the current part.
            var regionManager = ServiceLocator.Current.GetInstance<RegionManager>();
            // Current regions come first and lifetime regions follow them in one top-level list.
            this.Regions.ItemsSource = new DD.CompositeCollection<object>(regionManager.Regions, regionManager.LifetimeRegions);
        }

        protected void OnDeactivateRegions(UseCasePart part)
        {
            var regionManager = ServiceLocator.Current.GetInstance<RegionManager>();
            // A null source empties the tree while the panel is inactive.
            this.Regions.ItemsSource = null;
        }

        private bool OnRegionFilter(DD.IObjectExtension extension, object item)
        {
            var region = item as Region;
            // The panel's own regions are hidden, so it does not list itself.
            if (region != null &&
                (region.Key?.ToString() == "DiagnosticsRegion" ||
                region.Key?.ToString() == "DiagnosticsContentRegion" ||
                region.Key?.ToString() == "ActivationDiagnosticsRegion"))
                return false;

            // Any item that is not a Region, such as a part or lifetime record, passes.
            return true;
        }

        /// <summary>
        /// The region argument is not used, which is why OnRefreshRegions can pass null; the three
        /// properties are refreshed through RefreshPropertyDeep.
        /// </summary>
        void IRegionManagerEventHandler.RegionChanged(Region region)
        {
            this.Regions.RefreshPropertyDeep("Name");
            this.Regions.RefreshPropertyDeep("Mode");
            this.Regions.RefreshPropertyDeep("IsCollected");
        }

        private void OnRefreshRegions()
        {
            // If any link in this chain is null, nothing is collected, but the refresh on the next
            // line still runs.
            CurrentPart?.UseCase?.Manager?.RegionManager?.Collect();
            (this as IRegionManagerEventHandler).RegionChanged(null);
        }

        /// <summary>
        /// OnCopyToClipboard reaches this only while the regions tab is selected, and it replaces
        /// the clipboard text with the whole tree.
        /// </summary>
        private void OnCopyToClipboardRegions()
        {
            var text = new StringBuilder();
            OnCopyToClipboardRegions(this.Regions, text);
            System.Windows.Clipboard.SetText(text.ToString());
        }
        
        /// <summary>
        /// Each node is written as one line before its children are visited, so the text lists the
        /// tree depth first.
        /// </summary>
        private void OnCopyToClipboardRegions(IEnumerable<DD.IObjectExtension> collection, StringBuilder text)
        {
            if (collection == null) return;
            foreach(var item in collection)
            {
                // One tab is written for each tree level, so the copied text keeps the tree's
                // nesting.
                var indent = string.Concat(item.TreeLevel.CollectResult((i) => "\t"));
                text.Append(indent);
                // A None mode adds no prefix. For example, a collected region one tab deep is
                // written as a tab, then "Collected: ", then its name.
                switch (item.GetPropertyValue<ItemMode>("Mode")) {
                    case ActivationDiagnosticsViewModel.ItemMode.WaitForCollect: text.Append("GCW: "); break;
                    case ActivationDiagnosticsViewModel.ItemMode.Collected: text.Append("Collected: "); break;
                }
                // A null name still writes an empty line, so the node keeps its place in the text.
                text.AppendLine(item.GetPropertyValue<string>("Name")??string.Empty);
                this.OnCopyToClipboardRegions(item.GetChildren(), text);
            }
        }

        #endregion

        #region ui methods

        /// <summary>
        /// A region whose target sits in a UserControl is shown as key, control type, content type
        /// and a number, for example "Main - ShellView - OrdersView (7)". Without a target or such
        /// a parent, only the key is shown.
        /// </summary>
        private string GetHeader(Region region)
        {
            if (region == null) return "<null>";

            var key = region.Key.ToString();
            if (region.Target == null) return key;

            var parent = VisualTreeHelperEx.GetParent<UserControl>(region.Target);
            if (parent == null)
                return key;
            var content = "<none>";
            if (region.Target is ContentControl)
                content = (region.Target as ContentControl).Content?.GetType()?.Name ?? "<null>";
            return $"{key} - {parent.GetType().Name} - {content} ({id++})";
        }

        /// <summary>
        /// The leading text comes from the UseCasePart header, which is the last dotted segment of
        /// its key. For example, a part with key "A.B.Orders" and an OrdersView is shown as "Orders
        /// - OrdersView (12)".
        /// </summary>
        private string GetHeader(RegionPart part)
        {
            if (part == null || part.UseCasePart == null) return "<null>";

            var key = this.GetHeader(part.UseCasePart);
            if (part.View == null) return key;
            return $"{key} - {part.View.GetType().Name} ({id++})";
        }

        private string GetHeader(RegionPartLifetime part)
        {
            if (part == null) return "<null>";
            // A missing view or view model is shown with a placeholder, so the record still gets a
            // readable name after its objects are gone.
            var view = part.View?.GetType()?.Name ?? "<view:deleted>";
            var viewmodel = part.ViewModel?.GetType()?.Name ?? "<viewmodel:deleted>";
            return $"{view} - {viewmodel} ({id++})";
        }

        private ItemMode GetMode(Region region)
        {
            if (region != null && !region.IsAlive)
                return ItemMode.Collected;
            // A region that has been collected is marked Collected, and that check comes before
            // the wait flag is read.
            return region?.IsOnlyWait == true ? ItemMode.WaitForCollect : ItemMode.None;
        }

        /// <summary>
        /// Region parts are never marked, whatever state their view is in.
        /// </summary>
        private ItemMode GetMode(RegionPart part)
        {
            return ItemMode.None;
        }

        private ItemMode GetMode(RegionPartLifetime part)
        {
            // A lifetime record whose objects are still alive is waiting to be collected; a record
            // whose objects are gone gets no mark.
            return part?.IsAlive == true ? ItemMode.WaitForCollect : ItemMode.None;
        }

        #endregion
    }
}
