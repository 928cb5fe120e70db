/*
 * Wraps each source object in an IObjectExtension created by the first registered descriptor whose
 * key type the object's type is assignable to; when no descriptor matches, the lookup falls back
 * to the parent collection. Nested collections hold the owning extension (Parent) and the
 * enclosing collection (ParentCollection). Filter, sort and the expandable operator used in
 * OnRefreshSource are read from the root collection, found by walking ParentCollection, so only
 * the root's operators act during filtering and sorting. The add, remove and refresh hooks report
 * tree-node changes to the item's expandable operator, keep the Parent's HasChildren flag in step
 * with Count, and cascade refreshes into each item's children collection.
 */
using System.Collections.Generic;
using System.Linq;
using This.Internal;

namespace This.Data
{
    public class ObjectExtensionCollection : TransformedCollection<object, IObjectExtension>
    {
        public ObjectExtensionCollection() { }

        /// <summary>
        /// Reads the ExpandableOperator set on this collection itself, not the root's, and returns
        /// null unless that operator is present and has GenerateTreeNodes on.
        /// </summary>
        public TreeNodeCollection Tree
        {
            get
            {
                if (this.ExpandableOperator == null || !this.ExpandableOperator.GenerateTreeNodes)
                    return null;

                return this.ExpandableOperator.TreeNodes;
            }
        }

        /// <summary>
        /// Used for nested collections: parent is the extension whose HasChildren flag this
        /// collection updates, and parentCollection links it to the root for operators and to the
        /// enclosing collection for descriptor fallback.
        /// </summary>
        internal ObjectExtensionCollection(IObjectExtension parent, ObjectExtensionCollection parentCollection)
        {
            this.Parent = parent;
            this.ParentCollection = parentCollection;
        }

        internal ObjectExtensionCollection ParentCollection { get; private set; }

        internal SelectionOperator SelectionOperator { get; set; }

        internal ExpandableOperator ExpandableOperator { get; set; }

        internal IObjectExtension Parent { get; set; }

        /// <summary>
        /// Holds at most one descriptor per key type; SetDescriptor overwrites an existing entry,
        /// while the GetOrCreate methods keep it.
        /// </summary>
        private Dictionary<System.Type, IObjectExtensionDescriptorInternal> descriptors = new Dictionary<System.Type, IObjectExtensionDescriptorInternal>();

        private FilterOperator filterOperator;
        internal FilterOperator FilterOperator
        {
            get { return this.filterOperator; }
            set
            {
                // Refresh runs after every assignment, whatever SetProperty does with the value.
                this.SetProperty(value, out this.filterOperator, () => this.FilterOperator);
                this.Refresh();
            }
        }

        private SortOperator sortOperator;
        internal SortOperator SortOperator
        {
            get { return this.sortOperator; }
            set
            {
                this.SetProperty(value, out this.sortOperator, () => this.SortOperator);
                this.Refresh();
            }
        }

        protected override bool HasFilter
        {
            get
            {
                return this.GetFilterOperator() != null;
            }
        }

        protected override bool FilterPredicate(IObjectExtension item)
        {
            var filter = this.GetFilterOperator();
            if (filter == null)
                return true;

            // An item passes only when the root's filter yields true.
            return filter.Filter(item) == true;
        }

        protected override bool HasSort
        {
            get
            {
                var sort = this.GetSortOperator();

                return sort != null && sort.CanSort();
            }
        }

        /// <summary>
        /// Without a root sort operator, or when CanSort is false, every pair compares as equal
        /// (0).
        /// </summary>
        protected override int SortPredicate(IObjectExtension item1, IObjectExtension item2)
        {
            var sort = this.GetSortOperator();
            if (sort == null || !sort.CanSort())
                return 0;

            return sort.Compare(item1, item2);
        }

        /// <summary>
        /// Searches depth-first: each top-level extension is checked, then its nested collections,
        /// and the first match is returned.
        /// </summary>
        public IObjectExtension GetObjectExtension(object sourceItem)
        {
            if (sourceItem == null)
                return null;

            foreach (var item in this)
            {
                var extension = this.GetObjectExtension(item, sourceItem);
                if (extension != null)
                    return extension;
            }

            return null;
        }

        internal IObjectExtension GetObjectExtension(IObjectExtension extension, object sourceItem)
        {
            if (extension == null || sourceItem == null)
                return null;

            // Equals is called on sourceItem, so that object's override decides what counts as a
            // match.
            if (sourceItem.Equals(extension.GetSourceItem()))
                return extension;

            var descriptorInternal = (extension.GetDescriptor() as IObjectExtensionDescriptorInternal);
            // Only collection-typed extensible properties are followed; each child collection runs
            // its own public GetObjectExtension, which recurses through its items in turn.
            var descriptors = descriptorInternal.GetExtensibleDescriptors().OfType<ICollectionExtensiblePropertyDescriptor>();
            foreach (var item in descriptors)
            {
                var collection = item.GetCollection(extension);
                if (collection != null)
                {
                    var result = collection.GetObjectExtension(sourceItem);
                    if (result != null)
                        return result;
                }
            }

            return null;
        }

        /// <summary>
        /// An existing entry of the derived ObjectExtensionDescriptor&lt;T, U&gt; form still casts
        /// here; an entry of any other type under typeof(T) yields null.
        /// </summary>
        internal ObjectExtensionDescriptor<T> GetOrCreateDescriptor<T>()
        {
            IObjectExtensionDescriptorInternal objectFactoryDescriptor = null;

            if (!this.descriptors.TryGetValue(typeof(T), out objectFactoryDescriptor))
            {
                objectFactoryDescriptor = new ObjectExtensionDescriptor<T>();
                this.descriptors[typeof(T)] = objectFactoryDescriptor;
            }

            return objectFactoryDescriptor as ObjectExtensionDescriptor<T>;
        }

        /// <summary>
        /// Throws when typeof(T) already maps to a descriptor that is not
        /// ObjectExtensionDescriptor&lt;T, U&gt; for this U, for example one made earlier by
        /// GetOrCreateDescriptor&lt;T&gt;().
        /// </summary>
        internal ObjectExtensionDescriptor<T, U> GetOrCreateDescriptor<T, U>() where U : ObjectExtension<T>, new()
        {
            IObjectExtensionDescriptorInternal objectFactoryDescriptor = null;

            if (!this.descriptors.TryGetValue(typeof(T), out objectFactoryDescriptor))
            {
                objectFactoryDescriptor = new ObjectExtensionDescriptor<T, U>();
                this.descriptors[typeof(T)] = objectFactoryDescriptor;
            }

            var descriptor = objectFactoryDescriptor as ObjectExtensionDescriptor<T, U>;
            if (descriptor == null)
                throw new System.IndexOutOfRangeException($"ObjectExtensionDescriptor for type '{typeof(T)}' already exists.");

            return descriptor;
        }

        /// <summary>
        /// The key is the descriptor's own component type, which may differ from any generic
        /// argument, and any descriptor already under that key is replaced.
        /// </summary>
        internal void SetDescriptor(IObjectExtensionDescriptorInternal descriptor)
        {
            Guard.ThrowArgumentNullException(descriptor);
            Guard.ThrowArgumentNullException(descriptor.GetComponentType());

            this.descriptors[descriptor.GetComponentType()] = descriptor;
        }

        private IObjectExtensionDescriptorInternal FindFactory(object item)
        {
            if (item == null)
                return null;

            return this.FindFactory(item.GetType());
        }

        private IObjectExtensionDescriptorInternal FindFactory(System.Type type)
        {
            if (type == null)
                return null;

            // Returns the first key in dictionary enumeration order that the type is assignable
            // to; a key of object, for example, matches every type.
            foreach (var item in this.descriptors)
            {
                if (item.Key == null)
                    continue;

                if (item.Key.IsAssignableFrom(type))
                    return item.Value;
            }

            return null;
        }

        /// <summary>
        /// container stays the collection where creation began while the search climbs parents, so
        /// an extension built from an ancestor's descriptor is still attached to the child
        /// collection.
        /// </summary>
        private IObjectExtension OnCreateTransformedObject(object item, ObjectExtensionCollection container)
        {
            if (item == null || container == null)
                return null;

            var descriptor = this.FindFactory(item);
            if (descriptor == null)
            {
                if (this.ParentCollection != null)
                    return this.ParentCollection.OnCreateTransformedObject(item, container);

                return null;
            }

            return descriptor.CreateObjectExtension(item, container);
        }

        protected override void DoRefreshProperty(IObjectExtension translated, string name)
        {
            if (translated == null)
                return;

            translated.RefreshProperty(name);
        }

        protected override void DoRefreshProperties(IObjectExtension translated)
        {
            if (translated == null)
                return;

            translated.RefreshProperties();
        }

        protected override IObjectExtension OnCreateTransformedObject(object item)
        {
            if (item == null)
                return null;

            return this.OnCreateTransformedObject(item, this);
        }


        protected override object GetSourceObject(IObjectExtension item)
        {
            return item?.GetSourceItem();
        }

        protected override IEnumerable<ITransformedCollection> GetChildrenCollections(IObjectExtension item)
        {
            return item?.GetChildrenCollections();
        }

        /// <summary>
        /// Called once the item is already in the collection, so Count includes it and the
        /// Parent's HasChildren turns true with the first added item.
        /// </summary>
        protected override void OnItemAdding(IObjectExtension item)
        {
            base.OnItemAdding(item);

            var internalObject = (item as IObjectExtensionInternal);
            if (internalObject != null)
            {
                // The expandable operator is taken from the item, not from this collection.
                var expandableOperator = internalObject.GetExpandableOperator();
                if (expandableOperator != null)
                    expandableOperator.TreeNodeAdded(this.Parent, item, this);

                // Parent is cast directly, so it must implement IObjectExtensionInternal or an
                // InvalidCastException is thrown.
                if (this.Parent != null)
                    ((IObjectExtensionInternal)this.Parent).UpdateHasChildren(this.Count > 0);
            }
        }

        /// <summary>
        /// Runs after OnItemAdding, once the item is in place, so its children are forced only
        /// after the parent has been notified.
        /// </summary>
        protected override void OnItemAdded(IObjectExtension item)
        {
            var internalObject = (item as IObjectExtensionInternal);
            if (internalObject != null)
                internalObject.ForceChildren();
        }

        protected override void OnItemRemoving(IObjectExtension item)
        {
            base.OnItemRemoving(item);

            var internalObject = (item as IObjectExtensionInternal);
            if (internalObject != null)
            {
                var expandableOperator = internalObject.GetExpandableOperator();
                if (expandableOperator != null)
                    expandableOperator.TreeNodeRemoved(this.Parent, item, this);

                if (this.Parent != null)
                    ((IObjectExtensionInternal)this.Parent).UpdateHasChildren(this.Count > 0);
            }
        }

        protected override void OnRefreshing()
        {
            base.OnRefreshing();
        }

        protected override void OnRefreshed()
        {
            base.OnRefreshed();

            // After a refresh, each remaining item refreshes its own children collection, so
            // filter or sort changes reach every nested level.
            foreach (var item in this)
            {
                var internalObject = (item as IObjectExtensionInternal);
                if (internalObject != null)
                    internalObject.RefreshChildrenCollection();
            }

            // HasChildren is recomputed from the post-refresh Count, e.g. a filter that removes
            // every item sets it to false.
            if (this.Parent != null)
                ((IObjectExtensionInternal)this.Parent).UpdateHasChildren(this.Count > 0);
        }

        protected override void OnRefreshSource()
        {
            var root = this.GetExpandableOperator();
            // Only the root resets the expandable operator before reloading its source; nested
            // collections reloading their source leave it alone.
            if (this.GetRootCollection() == this && root != null)
                root.Reset();

            base.OnRefreshSource();
        }

        private ObjectExtensionCollection GetRootCollection()
        {
            return this.GetRootCollection(this);
        }

        /// <summary>
        /// Recursive walk up ParentCollection; a collection nested d levels deep makes d extra
        /// calls, and this happens on each filter or sort predicate call.
        /// </summary>
        private ObjectExtensionCollection GetRootCollection(ObjectExtensionCollection collection)
        {
            if (collection == null)
                return null;

            if (collection.ParentCollection == null)
                return collection;

            return this.GetRootCollection(collection.ParentCollection);
        }

        private FilterOperator GetFilterOperator()
        {
            // A FilterOperator assigned to a nested collection is never read here; only the root's
            // counts.
            var root = this.GetRootCollection();
            return root != null ? root.FilterOperator : null;
        }

        private SortOperator GetSortOperator()
        {
            var root = this.GetRootCollection();
            return root != null ? root.SortOperator : null;
        }

        private ExpandableOperator GetExpandableOperator()
        {
            var root = this.GetRootCollection();
            return root?.ExpandableOperator;
        }
    }
}
