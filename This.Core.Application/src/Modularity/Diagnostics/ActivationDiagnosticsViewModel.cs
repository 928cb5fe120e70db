/*
 * Builds the model behind a diagnostics window that shows the use case tree of the manager this
 * view model's own part runs in, together with each use case's parts, region views, bindings, view
 * models and commands. The constructor registers one ObjectExtensionDescriptor per source type,
 * giving every node the same Name, HasError, ItemType, Kids and IsRealActive properties. It then
 * attaches the filter, the expander and the selection editor to one ObjectExtensionCollection.
 * OnActivate connects an ActivationAwareDiagnostics observer to the use case manager, so that
 * activation changes refresh the tree. OnDeactivate undoes that and clears the highlights.
 * Selecting a node adorns the matching live visuals and fills InfoDetail with code snippets that
 * reach the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using This.ViewModels;
using System.Windows.Threading;
using This.Configuration;
using This.Data;
using This.ServiceLocation;
using This.Internal;
using This.Regions;
using This.Commands;

namespace This.Modularity.Diagnostics
{
    [UseCasePart(ActivationDiagnosticsUseCaseKeys.ActivationDiagnostics, ActivationDiagnosticsRegionKeys.ActivationDiagnosticsRegion, typeof(ActivationDiagnosticsView))]
    public partial class ActivationDiagnosticsViewModel : ViewModelBase,
        IUseCaseActivationAware, IRegionManagerEventHandler
    {
        #region data

        /// <summary>
        /// Each adorner added by SetAdorner is stored with the layer it went into, so that
        /// ClearAdorner can remove it from that same layer. The list is emptied on every selection
        /// change and on deactivation.
        /// </summary>
        private List<System.Tuple<AdornerLayer, Adorner>> adornerContexts;
        private string infoDetail;
        /// <summary>
        /// Holds the parameter of the use case that owns this view model's part. It is set in
        /// OnActivate and reset to null in OnDeactivate. GetUseCaseChildren leaves out child use
        /// cases whose Key equals it.
        /// </summary>
        private object ignoreUseCase;
        private string filterText;
        /// <summary>
        /// Kept only in memory, unlike the other three tree toggles, which read and write
        /// DiagnosticsSettings.Default.
        /// </summary>
        private bool showOnlyErrorItems;
        private ActivationAwareDiagnostics activationAware;
        /// <summary>
        /// Selection editor of UICollection. SelectedItem is the source object and
        /// SelectedExtendedItem is its wrapper. The Activate and Deactivate commands and
        /// OnShowDetails read it.
        /// </summary>
        private ISelectEditor<object> itemSelector;
        /// <summary>
        /// Expansion editor of UICollection. OnShowDetails collapses and then re-expands the
        /// selected node through it.
        /// </summary>
        private IExpandEditor<object> itemExpander;
        private ISelectEditor<object> regionelector;
        private IExpandEditor<object> regionExpander;
        
        #endregion

        #region public properties

        /// <summary>
        /// The wrapped tree the view binds to. RefreshUI sets its ItemsSource, and OnFilter decides
        /// which wrapped items it shows.
        /// </summary>
        public ObjectExtensionCollection UICollection { get; private set; }

        /// <summary>
        /// OnCopyToClipboard acts only when this equals 1.
        /// </summary>
        public int SelectedTab { get; set; }

        #endregion

        #region constructors

        /// <summary>
        /// Wires the commands, registers one extension descriptor per node type, and builds
        /// UICollection before InitRegions runs.
        /// </summary>
        public ActivationDiagnosticsViewModel()
        {
            // Create adorner context
            adornerContexts = new List<System.Tuple<AdornerLayer, Adorner>>();

            // Register commands. Activate and Deactivate take the selected node's use case: the
            // trees show extensions of the items, which a command parameter can't cast to UseCase.
            this.CommandBindings
                .Run<UseCase>(DiagnosticsCommands.Activate, OnActivateUseCase, OnCanActivateUseCase, () => itemSelector?.SelectedItem as UseCase)
                .Run<UseCase>(DiagnosticsCommands.Deactivate, OnDeactivateUseCase, OnCanDeactivateUseCase, () => itemSelector?.SelectedItem as UseCase)
                .Run(DiagnosticsCommands.ExpandDetails, OnShowDetails, OnCanShowDetails)
                .Run(DiagnosticsCommands.CopyToClipboard, OnCopyToClipboard, OnCanCopyToClipboard)
                .Run(DiagnosticsCommands.RunGarbageCollector, OnRunGarbageCollector, OnCanRunGarbageCollector)
                .Run(ApplicationCommands.Copy, OnCopyInfoDetails, OnCanCopyInfoDetails);

            // Create UseCase extension
            var useCaseExtension = new ObjectExtensionDescriptor<UseCase>();
            // A use case counts as an error when it has no parts or when any of its parts finds no
            // region views (see HasError).
            useCaseExtension.ExtendsWithProperty("HasError", i => HasError(i));
            useCaseExtension.ExtendsWithProperty("Name", i => this.GetHeader(i));
            useCaseExtension.ExtendsWithProperty("ItemType", i => "UseCase");
            useCaseExtension.ExtendsWithChildren("Kids", i => GetUseCaseChildren(i));
            // While ShowOnlyActiveItems is on, this flag is false for every use case. Otherwise it
            // mirrors IsActive.
            useCaseExtension.ExtendsWithProperty("IsRealActive", i => !ShowOnlyActiveItems && i.IsActive);
            useCaseExtension.ExtendsAsExpandable();
            useCaseExtension.ExtendsAsSelectable();
            
            // Create UseCasePart extension
            var useCasePartExtension = new ObjectExtensionDescriptor<UseCasePart>();
            useCasePartExtension.ExtendsWithProperty("HasError", i => HasError(i));
            useCasePartExtension.ExtendsWithProperty("ItemType", i => "UseCasePart");
            // For a part key "Orders.Edit" the node reads "Part for 'Edit'".
            useCasePartExtension.ExtendsWithProperty("Name", i => $"Part for '{GetHeader(i)}'");
            // A part's children are its region views followed by at most one view model node.
            useCasePartExtension.ExtendsWithChildren("Kids", i => GetUseCasePartChildren(i));
            useCasePartExtension.ExtendsWithProperty("IsRealActive", i => !ShowOnlyActiveItems && i.IsActive);
            useCasePartExtension.ExtendsAsExpandable();
            useCasePartExtension.ExtendsAsSelectable();

            // Create PartView extension
            var partViewExtension = new ObjectExtensionDescriptor<PartView>();
            partViewExtension.ExtendsWithProperty("HasError", i => false);
            partViewExtension.ExtendsWithProperty("ItemType", i => "View");
            partViewExtension.ExtendsWithProperty("Name", GetHeader);
            // Bindings stays null until the ExpandDetails command fills it from the live view.
            partViewExtension.ExtendsWithChildren("Kids", i => i.Bindings);
            partViewExtension.ExtendsWithProperty("IsRealActive", i => !ShowOnlyActiveItems && i.View != null);
            partViewExtension.ExtendsAsExpandable();
            partViewExtension.ExtendsAsSelectable();

            // Create PartViewBinding extension
            var partViewBindingExtension = new ObjectExtensionDescriptor<PartViewBinding>();
            partViewBindingExtension.ExtendsWithProperty("HasError", i => false);
            partViewBindingExtension.ExtendsWithProperty("ItemType", i => "Binding");
            partViewBindingExtension.ExtendsWithProperty("Name", i => $"{i.Name}");
            // Binding nodes are never marked active.
            partViewBindingExtension.ExtendsWithProperty("IsRealActive", i => false);
            partViewBindingExtension.ExtendsAsExpandable();
            partViewBindingExtension.ExtendsAsSelectable();
            
            // Create PartViewModel extension
            var partViewModelExtension = new ObjectExtensionDescriptor<PartViewModel>();
            partViewModelExtension.ExtendsWithProperty("HasError", i => false);
            partViewModelExtension.ExtendsWithProperty("ItemType", i => "ViewModel");
            // Shows the view model's type name, or null once the weakly held view model has been
            // collected.
            partViewModelExtension.ExtendsWithProperty("Name", i => i?.ViewModel?.GetType()?.Name);
            // Commands stays null until the ExpandDetails command fills it.
            partViewModelExtension.ExtendsWithChildren("Kids", i => i.Commands);
            partViewModelExtension.ExtendsWithProperty("IsRealActive", i => !ShowOnlyActiveItems && i.UseCase?.IsActive == true);
            partViewModelExtension.ExtendsAsExpandable();
            partViewModelExtension.ExtendsAsSelectable();
            
            // Create PartViewModelCommand extension
            var partViewModelCommandExtension = new ObjectExtensionDescriptor<PartViewModelCommand>();
            partViewModelCommandExtension.ExtendsWithProperty("HasError", i => false);
            partViewModelCommandExtension.ExtendsWithProperty("Name", i => i.Name);
            partViewModelCommandExtension.ExtendsWithProperty("ItemType", i => "ViewModelCommand");
            // The explicit type arguments are needed because a lambda that returns only null gives
            // the compiler no child type to infer. Command nodes have no children.
            partViewModelCommandExtension.ExtendsWithChildren<PartViewModelCommand, IEnumerable<object>>("Kids", i => null);
            partViewModelCommandExtension.ExtendsWithProperty("IsRealActive", i => !ShowOnlyActiveItems && i.UseCase?.IsActive == true);
            partViewModelCommandExtension.ExtendsAsExpandable();
            partViewModelCommandExtension.ExtendsAsSelectable();
            
            // Initialize UI collection
            var collection = new ObjectExtensionCollection();
            collection.ExtendsWith(useCaseExtension);
            collection.ExtendsWith(useCasePartExtension);
            collection.ExtendsWith(partViewExtension);
            collection.ExtendsWith(partViewBindingExtension);
            collection.ExtendsWith(partViewModelExtension);
            collection.ExtendsWith(partViewModelCommandExtension);
            // The AutoExpand predicate returns true for every item.
            itemExpander = collection
                .ExpandedChanged<object>()
                .WithTree()
                .AutoExpand(i => true)
                .Editor();
            // OnFilter runs for each wrapped item, and UICollection.Refresh re-runs it, for
            // example after FilterText changes.
            collection.Filter<object>(OnFilter);
            itemSelector = collection
                .SelectionChanged<object>(OnSelectionChanged)
                .Editor();
            this.UICollection = collection;

            // Initialize Regions after initalization of UI Collection
            InitRegions();
        }

        #endregion

        #region Diagnostic level UI properties

        /// <summary>
        /// Text shown for the selected node. The Copy command is enabled only while it is not null.
        /// </summary>
        public string InfoDetail
        {
            get { return infoDetail; }
            set
            {
                infoDetail = value;
                RaisePropertyChanged(nameof(InfoDetail));
            }
        }

        /// <summary>
        /// Stored in DiagnosticsSettings.Default. The setter rebuilds the items source through
        /// RefreshUI, so the filter and the extension properties that read this value are evaluated
        /// again.
        /// </summary>
        public bool ShowPartsInTree
        {
            get { return DiagnosticsSettings.Default.ShowPartsInTree; }
            set
            {
                DiagnosticsSettings.Default.ShowPartsInTree = value;
                RaisePropertyChanged(nameof(ShowPartsInTree));
                RefreshUI();
            }
        }

        public bool ShowRegionViewInTree
        {
            get { return DiagnosticsSettings.Default.ShowRegionViewInTree; }
            set
            {
                DiagnosticsSettings.Default.ShowRegionViewInTree = value;
                RaisePropertyChanged(nameof(ShowRegionViewInTree));
                RefreshUI();
            }
        }

        /// <summary>
        /// Besides filtering, this setting also turns off the IsRealActive flags and the "
        /// (created)" suffix in view headers.
        /// </summary>
        public bool ShowOnlyActiveItems
        {
            get { return DiagnosticsSettings.Default.ShowOnlyActiveItems; }
            set
            {
                DiagnosticsSettings.Default.ShowOnlyActiveItems = value;
                RaisePropertyChanged(nameof(ShowOnlyActiveItems));
                RefreshUI();
            }
        }

        public bool ShowOnlyErrorItems
        {
            get { return showOnlyErrorItems; }
            set
            {
                showOnlyErrorItems = value;
                RaisePropertyChanged(nameof(ShowOnlyErrorItems));
                RefreshUI();
            }
        }

        /// <summary>
        /// Replaced with a new instance on every OnActivate and set to null in OnDeactivate.
        /// </summary>
        public ActivationAwareDiagnostics ActivationAware
        {
            get { return activationAware; }
            set { SetProperty(value, out activationAware, nameof(ActivationAware)); }
        }
        
        /// <summary>
        /// Changing the text only re-runs the filter through Refresh; it does not rebuild the items
        /// source. Matching is case-insensitive (see OnFilterText).
        /// </summary>
        public string FilterText
        {
            get { return filterText; }
            set
            {
                SetProperty(value, out filterText, nameof(filterText));
                UICollection?.Refresh();
            }
        }

        #endregion

        #region Override methods

        /// <summary>
        /// Detaches any earlier diagnostics observer from this view model and from the manager
        /// before creating a new one. A repeated activation therefore leaves only one registered.
        /// The tree is then rebuilt from the manager of CurrentPart.
        /// </summary>
        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            ignoreUseCase = part.UseCase.Parameter;
            var usecaseManager = part.UseCase.Manager;
            ActivationAware?.UnregisterObserver(this);
            if (ActivationAware != null)
                usecaseManager.UnregisterActivationObserver(ActivationAware);

            // Activation changes are reported to the manager's observers. This view model receives
            // them through the new ActivationAwareDiagnostics, which has this view model as its
            // own observer.
            ActivationAware = new ActivationAwareDiagnostics();
            ActivationAware.RegisterObserver(this);
            usecaseManager.RegisterActivationObserver(ActivationAware);
            RefreshUI();

            OnActivateRegions(part);

            usecaseManager.RegionManager.RegisterEventHandler(this);
        }

        /// <summary>
        /// Removes the highlights first, then takes down the observer chain and the region event
        /// handler in the reverse order of OnActivate.
        /// </summary>
        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);

            ClearAdorner();
            ignoreUseCase = null;
            var usecaseManager = part.UseCase.Manager;
            ActivationAware?.UnregisterObserver(this);
            if (ActivationAware != null)
                usecaseManager.UnregisterActivationObserver(ActivationAware);

            ActivationAware = null;

            usecaseManager.RegionManager.UnregisterEventHandler(this);

            OnDeactivateRegions(part);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Runs in two passes. The first adorns the live visuals that belong to the selected node.
        /// The second fills InfoDetail for the four node types that have a snippet and sets it to
        /// null for all others. A binding node is adorned only when its Element is a UIElement.
        /// </summary>
        private void OnSelectionChanged(SelectionArgs<object> selection)
        {
            ClearAdorner();

            if (selection.SelectedItem is PartView partView)
                GetVisualsForView(partView).ForEach((v) => SetAdorner(v));
            else if (selection.SelectedItem is Region region)
                GetVisualsForView(region).ForEach((v) => SetAdorner(v));
            else if (selection.SelectedItem is RegionPart regionPart)
                GetVisualsForView(regionPart).ForEach((v) => SetAdorner(v));
            else if (selection.SelectedItem is PartViewBinding partViewBinding && partViewBinding.Element is UIElement element)
                SetAdorner(element);
            else if (selection.SelectedItem is PartViewModelCommand command)
                GetVisualsForCommand(command).ForEach((v) => SetAdorner(v));
            else if (selection.SelectedItem is PartViewModel partViewModel)
                GetVisualsForViewModel(partViewModel).ForEach((v) => SetAdorner(v));
            else if (selection.SelectedItem is UseCase usecase)
                GetVisualsForUseCase(usecase, selection.SelectedExtendedItem).ForEach((v) => SetAdorner(v));

            if (selection.SelectedItem is UseCase useCaseGetInfo)
                InfoDetail = GetInfoDetailForUseCase(useCaseGetInfo);
            else if (selection.SelectedItem is PartViewModel usecaseViewModel)
                InfoDetail = GetInfoDetailForViewModel(usecaseViewModel);
            else if (selection.SelectedItem is PartViewModelCommand usecaseCommand)
                InfoDetail = GetInfoDetailForCommand(usecaseCommand);
            else if (selection.SelectedItem is PartView usecaseView)
                InfoDetail = GetInfoDetailForView(usecaseView);
            else
                InfoDetail = null;
        }

        /// <summary>
        /// A use case can be activated only while it is inactive and its parent is null or active.
        /// The child of an inactive parent stays disabled.
        /// </summary>
        private bool OnCanActivateUseCase(UseCase usecase)
        {
            return usecase != null &&
                !usecase.IsActive &&
                    (usecase.Parent == null || usecase.Parent.IsActive);
        }

        /// <summary>
        /// Repeats the guard because the command can run without the can-execute check.
        /// </summary>
        private void OnActivateUseCase(UseCase usecase)
        {
            if (usecase != null && !usecase.IsActive)
                usecase.Activate();
        }

        private bool OnCanDeactivateUseCase(UseCase usecase)
        {
            return usecase != null &&
                usecase.IsActive;
        }

        private void OnDeactivateUseCase(UseCase usecase)
        {
            if (usecase != null && usecase.IsActive)
                usecase.Deactivate();
        }
        
        private bool OnCanCopyInfoDetails()
        {
            return InfoDetail != null;
        }

        private void OnCopyInfoDetails()
        {
            if (!OnCanCopyInfoDetails()) return;
            Clipboard.SetText(InfoDetail);
        }

        /// <summary>
        /// Only view and view model nodes have details to load.
        /// </summary>
        private bool OnCanShowDetails()
        {
            if (itemSelector?.SelectedItem is PartView) return true;
            else if (itemSelector?.SelectedItem is PartViewModel) return true;
            else return false;
        }

        /// <summary>
        /// Collapses the node, loads the live bindings or commands, refreshes Kids, and expands the
        /// node again so the tree builds the new child nodes. A view whose weak reference is dead
        /// gets null bindings.
        /// </summary>
        private void OnShowDetails()
        {
            if (itemSelector == null) return;
            itemExpander?.SetValue(itemSelector.SelectedExtendedItem, false);
            if (itemSelector.SelectedItem is PartView view)
                view.Bindings = GetBindings(view.View);
            if (itemSelector.SelectedItem is PartViewModel viewmodel)
                viewmodel.Commands = GetViewModelCommands(viewmodel.UseCase, viewmodel.ViewModel)?.ToList();
            itemSelector.SelectedExtendedItem.RefreshProperty("Kids");
            itemExpander?.SetValue(itemSelector.SelectedExtendedItem, true);
        }

        private bool OnCanCopyToClipboard()
        {
            return true;
        }

        private void OnCopyToClipboard()
        {
            if (!OnCanCopyToClipboard()) return;
            // Only tab 1 has a copy action; on other tabs the command does nothing.
            if (SelectedTab == 1)
                OnCopyToClipboardRegions();
        }

        private bool OnCanRunGarbageCollector()
        {
            return true;
        }

        private void OnRunGarbageCollector()
        {
            if (!OnCanRunGarbageCollector()) return;
            // Waiting for finalizers after the collection lets weak references to collected views
            // report dead before the region data is refreshed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            OnRefreshRegions();
        }

        /// <summary>
        /// The items source is the manager's root use case as a one-item sequence. It is null when
        /// there is no current part, use case or manager.
        /// </summary>
        private void RefreshUI()
        {
            var usecaseManager = CurrentPart?.UseCase?.Manager;
            if (usecaseManager == null)
                this.UICollection.ItemsSource = null;
            else
                this.UICollection.ItemsSource = usecaseManager?.UseCase?.AsEnumerable();
        }

        /// <summary>
        /// While only active items are shown, a use case's visibility depends on its state, so the
        /// whole source is rebuilt at ApplicationIdle. Otherwise the collection is refreshed and
        /// only the changed node's Kids and IsRealActive are updated. Both paths are queued on the
        /// current thread's dispatcher, so they run after the activation call returns.
        /// </summary>
        private void Refresh(UseCase usecase)
        {
            if (ShowOnlyActiveItems)
            {
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    RefreshUI();
                }), DispatcherPriority.ApplicationIdle);
            }
            else
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    this.UICollection.Refresh();
                    var node = this.FindUseCase(usecase, this.UICollection);
                    node?.RefreshProperty("Kids");
                    node?.RefreshProperty("IsRealActive");
                }));
        }

        /// <summary>
        /// Skips null visuals and visuals with no adorner layer above them, because GetAdornerLayer
        /// returns null in that case.
        /// </summary>
        private void SetAdorner(UIElement visual)
        {
            if (visual == null) return;
            var adornerLayer = AdornerLayer.GetAdornerLayer(visual);
            if (adornerLayer == null) return;
            var adorner = new ActivationElementAdorner(visual);

            adornerLayer.Add(adorner);
            adornerContexts.Add(new System.Tuple<AdornerLayer, Adorner>(adornerLayer, adorner));
        }

        private void ClearAdorner()
        {
            // Each adorner is removed from the layer it was added to.
            foreach (var context in adornerContexts)
                context.Item1.Remove(context.Item2);
            adornerContexts.Clear();
        }

        #endregion

        #region IUseCaseActivationAware methods

        /// <summary>
        /// Both callbacks guard against UICollection being null and defer the work to Refresh.
        /// </summary>
        void IUseCaseActivationAware.Activate(UseCase usecase)
        {
            if (UICollection != null)
                Refresh(usecase);
        }

        void IUseCaseActivationAware.Deactivate(UseCase usecase)
        {
            if (UICollection != null)
                Refresh(usecase);
        }

        /// <summary>
        /// Diagnostics never block a use case or part from deactivating.
        /// </summary>
        bool IUseCaseActivationAware.CanDeactivate(UseCase usecase)
        {
            return true;
        }

        void IUseCaseActivationAware.ActivatePart(UseCasePart part)
        {
        }

        void IUseCaseActivationAware.DeactivatePart(UseCasePart part)
        {
        }

        bool IUseCaseActivationAware.CanDeactivatePart(UseCasePart part)
        {
            return true;
        }

        #endregion

        #region Private UI methods

        /// <summary>
        /// Keeps the last dot-separated segment, so the key "Orders.Edit" gives "Edit". A key
        /// without dots is returned whole.
        /// </summary>
        private string GetHeader(UseCasePart part)
        {
            var header = part.Key.ToString();
            return header.Split('.').LastOrDefault();
        }

        /// <summary>
        /// A key "Main" restricted to region key "Left" gives "Main (Left)". Without a restriction
        /// the header is the key alone.
        /// </summary>
        public string GetHeader(UseCase usecase)
        {
            if (usecase.RestrictToRegionKey == null)
                return usecase.Key.ToString();

            return $"{usecase.Key.ToString()} ({usecase.RestrictToRegionKey})";
        }

        /// <summary>
        /// Gives text such as "OrderView - MainRegion (created)". The suffix appears only when the
        /// view is alive and ShowOnlyActiveItems is off.
        /// </summary>
        private string GetHeader(PartView partView)
        {
            if (partView == null) return string.Empty;
            var created = !ShowOnlyActiveItems && partView.View != null ? " (created)" : string.Empty;
            return $"{partView.RegionView.ViewType.Name} - {partView.RegionView.RegionKey}{created}";
        }

        /// <summary>
        /// Dispatches on the item type. Use cases and parts get their own filters, and view nodes
        /// depend only on ShowRegionViewInTree. Items of any type without a branch here are hidden.
        /// </summary>
        private bool OnFilter(IObjectExtension extension, object item)
        {
            var usecase = item as UseCase;
            var part = item as UseCasePart;
            var partView = item as PartView;

            if (usecase != null) return OnFilter(extension, usecase);
            else if (part != null) return OnFilter(part);
            else if (partView != null) return ShowRegionViewInTree;
            else if (item is PartView && ShowPartsInTree) return true;
            else if (item is PartViewBinding && ShowPartsInTree) return true;
            else if (item is PartViewModel && ShowPartsInTree) return true;
            else if (item is PartViewModelCommand && ShowPartsInTree) return true;
            else return false;
        }

        /// <summary>
        /// An inactive use case is hidden while ShowOnlyActiveItems is on. Otherwise DownFilter
        /// checks its whole subtree.
        /// </summary>
        private bool OnFilter(IObjectExtension extension, UseCase usecase)
        {
            if (ShowOnlyActiveItems && !usecase.IsActive)
                return false;

            return DownFilter(usecase);
        }

        /// <summary>
        /// Parts are hidden whenever ShowPartsInTree is off, whatever the other settings are. When
        /// they are visible, the error and text filters apply to the part alone.
        /// </summary>
        private bool OnFilter(UseCasePart part)
        {
            if (!ShowPartsInTree)
                return false;

            if (ShowOnlyActiveItems && !part.IsActive)
                return false;

            if (ShowOnlyErrorItems)
                return HasError(part) && OnFilterSearch(part);
            else
                return OnFilterSearch(part);
        }

        /// <summary>
        /// An empty filter or empty text counts as a match. Otherwise both are upper-cased, so the
        /// filter "ord" matches "OrderView".
        /// </summary>
        private bool OnFilterText(string text)
        {
            if (string.IsNullOrEmpty(FilterText)) return true;
            else if (string.IsNullOrEmpty(text)) return true;
            else return text.ToUpper().Contains(FilterText.ToUpper());
        }

        /// <summary>
        /// A use case stays visible when its subtree passes both the error test and the text test.
        /// Ancestors of a match therefore remain visible, which keeps the path to the match in the
        /// tree.
        /// </summary>
        private bool DownFilter(UseCase usecase)
        {
            var filterError = !ShowOnlyErrorItems || DownErrors(usecase);
            var filterFilter = string.IsNullOrEmpty(FilterText) || DownFilterSearch(usecase);
            return filterError && filterFilter;
        }

        /// <summary>
        /// DownFilter calls this only while ShowOnlyErrorItems is on. It returns true as soon as
        /// the use case or any descendant has an error.
        /// </summary>
        private bool DownErrors(UseCase usecase)
        {

            if (ShowOnlyErrorItems && HasError(usecase)) return true;
            else
            {
                foreach (var child in usecase.Children)
                    if (DownErrors(child)) return true;
                return false;
            }
        }

        /// <summary>
        /// A part matches on its key or on any view's "ViewType - RegionKey" text. Here the type is
        /// rendered with ToString, which gives the full name, not the short Name used in the
        /// header.
        /// </summary>
        private bool OnFilterSearch(UseCasePart part)
        {
            if (string.IsNullOrEmpty(FilterText)) return true;
            if (OnFilterText(part.Key.ToString())) return true;
            var partViews = GetRegionViews(part)?.OfType<PartView>();
            if (partViews?.Any() == true)
            {
                foreach (var partView in partViews)
                    if (OnFilterText($"{partView.RegionView.ViewType} - {partView.RegionView.RegionKey}")) return true;
            }
            return false;
        }

        /// <summary>
        /// Searches depth first: the use case key, then its parts, then each child use case
        /// recursively.
        /// </summary>
        private bool DownFilterSearch(UseCase usecase)
        {
            if (OnFilterText(usecase.Key.ToString())) return true;
            foreach (var part in usecase.Parts)
                if (OnFilterSearch(part)) return true;
            foreach (var child in usecase.Children)
                if (DownFilterSearch(child)) return true;
            return false;
        }

        /// <summary>
        /// A use case with no parts is also reported as an error.
        /// </summary>
        private bool HasError(UseCase item)
        {
            if (!item.Parts.Any()) return true;

            return item.Parts.Any((p) => HasError(p));
        }

        /// <summary>
        /// GetRegionViews returns null both when no region manager is reachable and when no views
        /// are found, so a part is an error in either case.
        /// </summary>
        private bool HasError(UseCasePart item)
        {
            var views = this.GetRegionViews(item);
            return views == null ? true : !views.Any();
        }

        /// <summary>
        /// With exactly one part, the part node is skipped and its views and view model appear
        /// directly under the use case. With zero or several parts, the parts themselves are
        /// listed. Returns null instead of an empty list when there are no children.
        /// </summary>
        public List<object> GetUseCaseChildren(UseCase item)
        {
            var childen = new List<object>();
            if (item.Parts.Count == 1)
                childen.AddRange(item.Parts.SelectMany(p => GetUseCasePartChildren(p)));
            else
                childen.AddRange(item.Parts);
            childen.AddRange(item.Children.Where(u => ignoreUseCase == null || !u.Key.Equals(ignoreUseCase)));
            return childen.Any() ? childen : null;
        }

        /// <summary>
        /// Returns region views first, then the view model, and an empty list when there are
        /// neither.
        /// </summary>
        private IEnumerable<object> GetUseCasePartChildren(UseCasePart part)
        {
            var childen = new List<object>();
            var views = GetRegionViews(part);
            if (views != null)
                childen.AddRange(views);
            var models = GetViewModels(part);
            if (models != null)
                childen.AddRange(models);
            return childen;
        }
        
        /// <summary>
        /// Yields at most one node, and only when the use case is active, has a manager and its
        /// part currently has a view model.
        /// </summary>
        private IEnumerable<PartViewModel> GetViewModels(UseCasePart item)
        {
            if (item != null && item.UseCase != null && item.UseCase.IsActive && item.UseCase.Manager != null)
            {
                var viewModel = item.ViewModel;
                if (viewModel != null)
                    yield return new PartViewModel(viewModel) { UseCase = item.UseCase };
            }
        }

        /// <summary>
        /// Returns null when there is no use case or the object is not a ViewModelBase. Otherwise
        /// it returns the commands from both CommandBindings and Commands, skipping null entries.
        /// </summary>
        private IEnumerable<PartViewModelCommand> GetViewModelCommands(UseCase usecase, object viewmodel)
        {
            if (usecase == null ||
                !(viewmodel is ViewModelBase viewModelBase))
                return null;

            List<PartViewModelCommand> commands = null;
            if (viewmodel is ViewModelBase vmBase)
            {
                commands = new List<PartViewModelCommand>();
                commands.AddRange(vmBase.CommandBindings.Select((b) => GetCommand(b, usecase)).Where((b)=>b!=null));
                commands.AddRange(vmBase.Commands.Select((b) => GetCommand(b, usecase)).Where((b) => b != null));
            }
            return commands;
        }

        /// <summary>
        /// Returns null rather than an empty list, so HasError and the callers that fall back with
        /// ?? can tell that nothing was found.
        /// </summary>
        private IEnumerable<PartView> GetRegionViews(UseCasePart item)
        {
            if (item.UseCase == null || item.UseCase.Manager == null || item.UseCase.Manager.RegionManager == null)
                return null;
            var result = item.UseCase.Manager.RegionManager.FindRegionViews(item).SelectMany((r) => GetRegionViewDetails(item, r)).ToList();
            return result.Any() ? result : null;
        }
        
        /// <summary>
        /// For one region view, an inactive use case or a missing region manager gives a single
        /// placeholder node without a view. An active use case gives one node per region part in
        /// that region that has a live view. It falls back to the placeholder when no such part
        /// exists.
        /// </summary>
        private IEnumerable<PartView> GetRegionViewDetails(UseCasePart part, RegionView regionView)
        {
            var regionManager = part?.UseCase?.Manager?.RegionManager;
            var partView = new PartView(null) { Part = part, RegionView = regionView };

            if (regionManager == null || part?.UseCase?.IsActive != true)
                return partView.AsEnumerable();

            // Region parts are matched to the region view by region key, and those without a view
            // are dropped.
            var activeParts = regionManager.FindRegionParts(part).Where((p) => p.View != null && p.Region.Key.Equals(regionView.RegionKey)).ToList();
            if (activeParts.Any())
                return activeParts.Select((p) => new PartView(p.View) { RegionView = regionView, Part = part, Region = p.Region, Bindings = null }).ToList();
            return partView.AsEnumerable();
        }

        /// <summary>
        /// A binding without a command gives null, which GetViewModelCommands filters out.
        /// </summary>
        private PartViewModelCommand GetCommand(CommandBinding binding, UseCase usecase)
        {
            if (binding == null || binding.Command == null) return null;
            else return GetCommand(binding.Command, usecase);
        }

        /// <summary>
        /// Routed commands are named through their owning static property, headered commands by
        /// their Header, and any other command by its type name.
        /// </summary>
        private PartViewModelCommand GetCommand(ICommand command, UseCase usecase)
        {
            if (command == null) return null;
            else if (command is RoutedCommand routedCommand) return new PartViewModelCommand(routedCommand) { Name = GetDetailCommandName(routedCommand), UseCase = usecase };
            else if (command is HeaderedCommand headeredCommand) return new PartViewModelCommand(headeredCommand) { Name = headeredCommand.Header, UseCase = usecase };
            else return new PartViewModelCommand(command) { Name = command.GetType().Name, UseCase = usecase };
        }

        /// <summary>
        /// Wraps every binding found by walking the view recursively. A non-DependencyObject view
        /// is passed on as null.
        /// </summary>
        private List<PartViewBinding> GetBindings(object view)
        {
            if (view == null) return null;

            var bindings = DependencyObjectHelper.GetBindingsRecursive(view as DependencyObject);
            return bindings.Select((b) => new PartViewBinding { Binding = b.Binding, Name = GetBindingName(b.Binding), Element = b.Element }).ToList();
        }

        /// <summary>
        /// A plain Binding is named by its path, such as "Customer.Name". Other BindingBase types,
        /// such as a MultiBinding, are named by their type name.
        /// </summary>
        private string GetBindingName(BindingBase binding)
        {
            if (binding is Binding bindingBase) return bindingBase.Path.Path;
            return binding.GetType().Name;
        }

        /// <summary>
        /// Searches depth first through the wrapped tree and compares each source item to the use
        /// case by reference.
        /// </summary>
        private IObjectExtension FindUseCase(UseCase usecase, IEnumerable<IObjectExtension> collection)
        {
            if (collection == null) return null;
            foreach(var item in collection)
            {
                if (item.GetSourceItem() == usecase) return item;
                var itemEx = this.FindUseCase(usecase, item.GetChildren());
                if (itemEx != null) return itemEx;
            }
            return null;
        }

        private IEnumerable<UIElement> GetVisualsForView(PartView view)
        {
            if (view != null)
            {
                var element = view.View as UIElement;
                if (element != null) yield return element;
            }
        }

        /// <summary>
        /// Yields every live view of the region's parts that is a UIElement.
        /// </summary>
        private IEnumerable<UIElement> GetVisualsForView(Region region)
        {
            foreach (var v in region.RegionsParts.Where((r) => r.View != null).Select((r)=>r.View).OfType<UIElement>())
                yield return v;
        }

        private IEnumerable<UIElement> GetVisualsForView(RegionPart part)
        {
            if (part != null)
            {
                var element = part.View as UIElement;
                if (element != null) yield return element;
            }
        }

        /// <summary>
        /// Walks the visual tree of each live view in the command's use case and collects buttons
        /// bound to this exact command instance. The results go into a list before they are
        /// yielded.
        /// </summary>
        private IEnumerable<UIElement> GetVisualsForCommand(PartViewModelCommand command)
        {
            if (command == null ||
                command.Command == null ||
                command.UseCase == null)
                yield break;

            var items = new List<UIElement>();

            command.UseCase.Parts
                .SelectMany((p) => this.GetRegionViews(p) ?? new List<PartView>())
                .Where((c) => c.View != null)
                .Select((p) => p.View)
                .OfType<DependencyObject>()
                .ToList()
                .ForEach((v) => GetVisualsForCommandRecursive(v, command.Command, items));

            foreach (var item in items)
                yield return item;
        }

        /// <summary>
        /// Collects the live views of the use case whose DataContext is exactly this view model
        /// instance.
        /// </summary>
        private IEnumerable<UIElement> GetVisualsForViewModel(PartViewModel partViewModel)
        {
            if (partViewModel == null ||
                partViewModel.ViewModel == null)
                yield break;

            var items = partViewModel.UseCase.Parts
                .SelectMany((p) => this.GetRegionViews(p) ?? new List<PartView>())
                .Where((c) => c.View != null)
                .Select((p) => p.View)
                .OfType<FrameworkElement>()
                .Where((v) => v.DataContext == partViewModel.ViewModel)
                .ToList();

            foreach (var item in items)
                yield return item;
        }

        /// <summary>
        /// Combines the visuals of every current view model of the use case's parts. The extension
        /// argument is only checked for null.
        /// </summary>
        private IEnumerable<UIElement> GetVisualsForUseCase(UseCase usecase, IObjectExtension extension)
        {
            if (usecase == null || extension == null) yield break;

            var resultOuter = new List<UIElement>();

            usecase.Parts
                .SelectMany((p) => GetViewModels(p))
                .SelectMany((vm) => GetVisualsForViewModel(vm))
                .ToList()
                .ForEach((v) => resultOuter.Add(v));

            foreach (var result in resultOuter)
                yield return result;
        }

        /// <summary>
        /// Checks the node itself, then recurses into all visual children. The == comparison on
        /// object types compares references.
        /// </summary>
        private static void GetVisualsForCommandRecursive(DependencyObject dObj, object command, List<UIElement> items)
        {
            if (dObj is ButtonBase buttonBase && buttonBase.Command == command) items.Add(buttonBase);

            int iChildCount = VisualTreeHelper.GetChildrenCount(dObj);
            if (iChildCount > 0)
            {
                for (int i = 0; i < iChildCount; i++)
                {
                    var childDobj = VisualTreeHelper.GetChild(dObj, i);
                    GetVisualsForCommandRecursive(childDobj, command, items);
                }
            }
        }

        /// <summary>
        /// For an enum key Ns.Keys.Orders this gives "var usecase =
        /// manager.Descendant(Ns.Keys.Orders);".
        /// </summary>
        private static string GetInfoDetailForUseCase(UseCase usecase)
        {
            var text = string.Empty;

            text += $"var usecase = manager.Descendant({ActivationDiagnosticsViewModel.GetUseCaseKeyName(usecase)});\n";

            return text;
        }

        /// <summary>
        /// Produces text only when the view model is still alive and has a use case. Otherwise it
        /// returns an empty string, which is not null, so the Copy command stays enabled.
        /// </summary>
        private static string GetInfoDetailForViewModel(PartViewModel viewmodel)
        {
            var text = string.Empty;

            if (viewmodel.ViewModel != null && viewmodel.UseCase != null)
            {
                text += $"Type:\n{GetTypeWithAssembly(viewmodel.ViewModel.GetType())}\n";
                text += $"Key:\n{GetUseCaseKeyNameWithAssembly(viewmodel.UseCase)}\n\n";

                var usecaseKey = GetUseCaseKeyName(viewmodel.UseCase);
                var viewmodelType = viewmodel.ViewModel.GetType().FullName;

                text += $"var viewmodel = manager.ViewModel<{viewmodelType}>({usecaseKey});\n";
                text += $"var viewmodels = manager.ViewModels<{viewmodelType}>({usecaseKey});\n";
                text += $"var viewmodel = usecase.ViewModel<{viewmodelType}>();\n";
                text += $"var viewmodels = usecase.ViewModels<{viewmodelType}>();\n";
                text += $"var viewmodel = await manager.ViewModelAndWaitUntilReady<{viewmodelType}>({usecaseKey});\n";
            }

            return text;
        }

        /// <summary>
        /// Uses the owning property's qualified name from GetCommandName, or "&lt;command&gt;" when
        /// none is found.
        /// </summary>
        private static string GetInfoDetailForCommand(PartViewModelCommand command)
        {
            var text = string.Empty;

            if (command.Command != null && command.UseCase != null)
                text += $"manager.ExecuteCommand({GetUseCaseKeyName(command.UseCase)}, {GetCommandName(command)});\n";

            return text;
        }

        /// <summary>
        /// Requires a live view and a part; otherwise the result is an empty string.
        /// </summary>
        private static string GetInfoDetailForView(PartView view)
        {
            var text = string.Empty;

            if (view.View != null && view.Part != null)
            {
                text += $"Type:\n{GetTypeWithAssembly(view.View.GetType())}\n";
                text += $"Key:\n{GetUseCaseKeyNameWithAssembly(view.Part.UseCase)}\n\n";

                var usecaseKey = GetUseCaseKeyName(view.Part.UseCase);
                var viewType = view.View.GetType().FullName;

                text += $"var view = manager.View<{viewType}>({usecaseKey});\n";
                text += $"var view = usecase.View<{viewType}>();\n";

                text += $"var views = manager.Views<{viewType}>({usecaseKey});\n";
                text += $"var views usecase.Views<{viewType}>();\n";
            }

            return text;
        }

        public static string GetUseCaseKeyName(UseCase usecase)
        {
            return GetUseCaseKeyNameFromKey(usecase.Key);
        }

        /// <summary>
        /// Enum keys are prefixed with their type's full name so the result reads as a qualified
        /// enum member, for example "Ns.Keys.Main". Any other key uses its ToString.
        /// </summary>
        public static string GetUseCaseKeyNameFromKey(object key)
        {
            return key.GetType().IsEnum ? key.GetType().FullName + "." + key.ToString() : key.ToString();
        }

        public static string GetUseCaseKeyNameWithAssembly(UseCase usecase)
        {
            return GetUseCaseKeyNameWithAssemblyFromKey(usecase.Key);
        }

        /// <summary>
        /// Appends the assembly file name without its extension, for example "Ns.Keys.Main
        /// (Orders)".
        /// </summary>
        public static string GetUseCaseKeyNameWithAssemblyFromKey(object key)
        {
            var keyname = GetUseCaseKeyNameFromKey(key);
            return keyname + " (" + System.IO.Path.GetFileNameWithoutExtension(key.GetType().Assembly.CodeBase) + ")";
        }

        private static string GetTypeWithAssembly(Type type)
        {
            return type.FullName + " (" + System.IO.Path.GetFileNameWithoutExtension(type.Assembly.CodeBase) + ")";
        }

        /// <summary>
        /// Uses reflection to look for a public static property on the command's owner type that
        /// returns this same instance. When it finds one, it returns "OwnerFullName.PropertyName";
        /// otherwise it returns "&lt;command&gt;".
        /// </summary>
        private static string GetCommandName(PartViewModelCommand command)
        {
            if (command.Command is RoutedCommand cmd && cmd.OwnerType != null)
            {
                var commandRef = cmd.OwnerType
                    .GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                    .Where((i) => i.CanRead && i.GetGetMethod() != null)
                    .FirstOrDefault((i) => i.GetGetMethod().Invoke(null, null) == command.Command);
                if (commandRef != null)
                    return cmd.OwnerType.FullName + "." + commandRef.Name;
            }
            return "<command>";
        }

        /// <summary>
        /// Finds the property the same way as GetCommandName but returns only the property name.
        /// When no property matches, it falls back to RoutedCommand.Name.
        /// </summary>
        private static string GetDetailCommandName(RoutedCommand routedCommand)
        {
            if (routedCommand.OwnerType != null)
            {
                var commandRef = routedCommand.OwnerType
                    .GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                    .Where((i) => i.CanRead && i.GetGetMethod() != null)
                    .FirstOrDefault((i) => i.GetGetMethod().Invoke(null, null) == routedCommand);
                if (commandRef != null)
                    return commandRef.Name ?? "";
            }
            return routedCommand.Name;
        }

        #endregion

        #region class PartViewModel

        /// <summary>
        /// Holds the view model through a WeakReference, so tree nodes don't keep it from being
        /// collected. ViewModel returns null once the view model is gone.
        /// </summary>
        private class PartViewModel
        {
            private WeakReference viewModelRef;

            public UseCase UseCase { get; set; }

            public List<PartViewModelCommand> Commands { get; set; }

            public PartViewModel(object viewModel)
            {
                if (viewModel != null)
                    viewModelRef = new WeakReference(viewModel);
            }

            public object ViewModel { get { return viewModelRef.IsAlive ? viewModelRef.Target : null; } }
        }

        #endregion

        #region class PartViewModelCommand

        /// <summary>
        /// Holds the command weakly, like PartViewModel. Command returns null once the command has
        /// been collected.
        /// </summary>
        private class PartViewModelCommand
        {
            private WeakReference commandRef;

            public string Name { get; set; }

            public UseCase UseCase { get; set; }

            public PartViewModelCommand(object command)
            {
                if (command != null)
                    commandRef = new WeakReference(command);
            }

            public object Command { get { return commandRef.IsAlive ? commandRef.Target : null; } }
        }

        #endregion

        #region class PartView

        /// <summary>
        /// Describes one region view of a part. View is null for a placeholder created with null or
        /// once the view has been collected. Region is set only for nodes built from a live region
        /// part.
        /// </summary>
        private class PartView
        {
            private WeakReference viewRef;

            public Region Region { get; set; }

            public List<PartViewBinding> Bindings { get; set; }

            public RegionView RegionView { get; set; }

            public UseCasePart Part { get; set; }

            public PartView(object view)
            {
                if (view != null)
                    viewRef = new WeakReference(view);
            }

            public object View { get { return viewRef?.IsAlive == true ? viewRef?.Target : null; } }
        }

        #endregion

        #region class PartViewBinding

        /// <summary>
        /// Element is the object that owns the binding. Selecting the node adorns it only when it
        /// is a UIElement.
        /// </summary>
        private class PartViewBinding
        {
            public string Name { get; set; }

            public BindingBase Binding { get; set; }

            public DependencyObject Element { get; set; }
        }

        #endregion
    }
}
