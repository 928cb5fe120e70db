/*
 * Wraps a source object of type T so that data binding sees the properties described by an
 * ObjectExtensionDescriptor<T>, not only the object's own ones, and places it in a tree of
 * ObjectExtensionCollection instances. Property reads go through the ICustomTypeDescriptor members
 * to the descriptor. Extra values are kept per instance in a cache keyed by descriptor. Change
 * notifications from the origin arrive as weak events and fan out to dependent properties.
 * Collections tell the item when it is added or removed so that selection and expansion state stay
 * in step with the root collection's operators. Validation results are merged and served through
 * IDataErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using This.Internal;

namespace This.Data {

    /// <summary>
    /// Instances come either from the public constructor or from the protected one followed by
    /// Construct. Descriptor and Origin must be set before any other member is used.
    /// </summary>
    public class ObjectExtension<T> : IObjectExtension<T>, IObjectExtension, ICustomTypeDescriptor, INotifyPropertyChanged, INotifyItemInCollection, IDataErrorInfo, IObjectExtensionInternal, IWeakEventListener {

        #region Properties

        /// <summary>
        /// Cached extension values, keyed by the descriptor's GetHashCode rather than by name. It
        /// is created lazily on first write, so every reader checks for null.
        /// </summary>
        private Dictionary<int, object> extensionValues;
        /// <summary>
        /// Results set explicitly per property through SetValidationError. The dictionary is reset
        /// to null once it is empty.
        /// </summary>
        private Dictionary<string, ValidationResult> validationErrorsForProperties;
        /// <summary>
        /// Errors from the descriptor's validators, grouped by property name. Recomputed on each
        /// SetValidationError call and null when there are none.
        /// </summary>
        private Dictionary<string, ValidationResult> validationErrors;
        /// <summary>
        /// Validator errors that carry no property name. Null when there are none.
        /// </summary>
        private ValidationResult validationError;
        /// <summary>
        /// Cached depth in the collection tree. Null until TreeLevel is first read.
        /// </summary>
        private int? treeLevel;

        public bool HasChildren { get; private set; }

        internal ObjectExtensionDescriptor<T> Descriptor { get; set; }

        internal ObjectExtensionCollection Collection { get; set; }

        public T Origin { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Properties

        #region Constructeurs

        /// <summary>
        /// Leaves Descriptor and Origin unset; derived or internal code must call Construct before
        /// the instance is used.
        /// </summary>
        protected ObjectExtension() {
        }

        /// <summary>
        /// The descriptor is checked here. The origin is checked inside Construct, so both paths
        /// reject null.
        /// </summary>
        public ObjectExtension(ObjectExtensionDescriptor<T> descriptor, T origin) {
            Guard.ThrowArgumentNullException(descriptor);
            Construct(descriptor, origin);
        }

        #endregion Constructeurs

        #region Methodes

        /// <summary>
        /// Counts how many ParentCollection links lie above the owning collection. For example, an
        /// item in a collection whose parent has a parent of its own gets 2. An item with no
        /// collection gets 0. The value is computed on first read and cached.
        /// </summary>
        public int TreeLevel {
            get {
                if (!treeLevel.HasValue) {
                    treeLevel = 0;
                    ObjectExtensionCollection colle = Collection;
                    while (colle != null && colle.ParentCollection != null) {
                        colle = colle.ParentCollection;
                        treeLevel++;
                    }
                }
                return treeLevel.Value;
            }
        }

        public object GetSourceItem() {
            return Origin;
        }

        public void RefreshProperties() {
            // Cached extension values are cleared first, so a listener reading them during the
            // event gets fresh values. A null name tells bindings that all properties changed.
            foreach (ExtensiblePropertyDescriptor extensiblePropertyDescriptor in GetDescriptorInternal().GetExtensibleDescriptors()) {
                if (extensiblePropertyDescriptor.CacheValue) {
                    if (extensionValues != null && extensionValues.ContainsKey(extensiblePropertyDescriptor.GetHashCode())) {
                        extensionValues.Remove(extensiblePropertyDescriptor.GetHashCode());
                    }
                }
            }

            RaisePropertyChanged(null);
        }

        public void RefreshProperty(string name) {
            // Same as above for one property: only the cache of the extensible property with this
            // exact name is cleared, before notifying.
            foreach (ExtensiblePropertyDescriptor extensiblePropertyDescriptor in GetDescriptorInternal().GetExtensibleDescriptors()) {
                if (extensiblePropertyDescriptor.Name == name) {
                    if (extensiblePropertyDescriptor.CacheValue) {
                        if (extensionValues != null && extensionValues.ContainsKey(extensiblePropertyDescriptor.GetHashCode())) {
                            extensionValues.Remove(extensiblePropertyDescriptor.GetHashCode());
                        }
                    }
                }
            }

            RaisePropertyChanged(name);
        }

        /// <summary>
        /// Looks the name up among the properties exposed through ICustomTypeDescriptor, so
        /// extensible properties are found too. Missing names, null values and values of another
        /// runtime type all yield default. For example, a boxed int 5 requested as long returns 0,
        /// since the is test fails.
        /// </summary>
        public PropertyType GetPropertyValue<PropertyType>(string name) {
            var prop = CollectionExtensions.ForLinq(((ICustomTypeDescriptor)this).GetProperties()).OfType<PropertyDescriptor>().FirstOrDefault(f => f.Name == name);
            if (prop == null) {
                return default;
            }
            object value = prop.GetValue(this);
            if (value is PropertyType) {
                return (PropertyType)value;
            }
            return default;
        }

        /// <summary>
        /// A lazy iterator that concatenates the children of each collection-valued extensible
        /// property in descriptor order, skipping properties that return null. Nothing runs until
        /// the result is enumerated.
        /// </summary>
        public virtual IEnumerable<IObjectExtension> GetChildren() {
            var collections = GetDescriptorInternal().GetExtensibleDescriptors().OfType<ICollectionExtensiblePropertyDescriptor>();
            foreach (var collectionExtensiblePropertyDescriptor in collections) {
                var enumerable = collectionExtensiblePropertyDescriptor.GetChildren(this);
                if (enumerable != null) {
                    foreach (var item in enumerable) {
                        yield return item;
                    }
                }
            }
        }

        public IObjectExtensionDescriptor GetDescriptor() {
            return Descriptor;
        }

        public ObjectExtensionCollection GetCollection() {
            return Collection;
        }

        /// <summary>
        /// Unlike GetChildren, this builds the list eagerly and returns the collection objects
        /// themselves, leaving out null ones.
        /// </summary>
        public IEnumerable<ObjectExtensionCollection> GetChildrenCollections() {
            List<ObjectExtensionCollection> children = new List<ObjectExtensionCollection>();
            IEnumerable<ICollectionExtensiblePropertyDescriptor> collectionDescriptors = GetDescriptorInternal().GetExtensibleDescriptors().OfType<ICollectionExtensiblePropertyDescriptor>();
            foreach (ICollectionExtensiblePropertyDescriptor collectionDescriptor in collectionDescriptors) {
                ObjectExtensionCollection collection = collectionDescriptor.GetCollection(this);
                if (collection != null) {
                    children.Add(collection);
                }
            }
            return children;
        }

        public IObjectExtension GetParent() {
            return Collection?.Parent;
        }

        /// <summary>
        /// Walks up from the item's parent, so an item passed as itself returns false. True only if
        /// this instance is met on the item's parent chain.
        /// </summary>
        public bool IsDescendant(IObjectExtension item) {
            if (item == null) {
                return false;
            }
            var p = item.GetParent();
            while (p != null) {
                if (p == this) {
                    return true;
                }
                p = p.GetParent();
            }
            return false;
        }

        /// <summary>
        /// Searches only this item's direct child collections for an extension wrapping the model.
        /// It takes the first collection that knows it, then confirms the relationship through the
        /// parent chain.
        /// </summary>
        public bool IsDescendant(object model) {
            if (model == null) {
                return false;
            }
            IObjectExtension item = GetChildrenCollections().Select(c => c.GetObjectExtension(model)).FirstOrDefault(c => c != null);
            if (item == null) {
                return false;
            }
            return IsDescendant(item);
        }

        /// <summary>
        /// Starts at this node and climbs parents, returning the first source item that is an R.
        /// Returns default when the root is passed without a match.
        /// </summary>
        public R GetAncestorOrSelf<R>() {
            IObjectExtension n = this;
            while (n != null) {
                var o = n.GetSourceItem();
                if (o is R result) {
                    return result;
                }
                n = n.GetParent();
            }
            return default;
        }

        /// <summary>
        /// Same walk as GetAncestorOrSelf, but it returns the matching wrapper instead of its
        /// source item.
        /// </summary>
        public IObjectExtension GetAncestorOrSelfExtension<R>() {
            IObjectExtension n = this;
            while (n != null) {
                var o = n.GetSourceItem();
                if (o is R) {
                    return n;
                }
                n = n.GetParent();
            }
            return default;
        }

        /// <summary>
        /// A node whose source is R but which is not itself a W is skipped, and the walk keeps
        /// climbing.
        /// </summary>
        public W GetAncestorOrSelfExtension<R, W>() {
            IObjectExtension n = this;
            while (n != null) {
                var o = n.GetSourceItem();
                if (o is R) {
                    if (n is W w) {
                        return w;
                    }
                }
                n = n.GetParent();
            }
            return default;
        }

        /// <summary>
        /// Like GetAncestorOrSelf, except it starts at the parent, so this node's own source is
        /// never returned.
        /// </summary>
        public R GetAncestor<R>() {
            var ancestor = GetParent();
            while (ancestor != null) {
                var o = ancestor.GetSourceItem();
                if (o is R result) {
                    return result;
                }
                ancestor = ancestor.GetParent();
            }
            return default;
        }

        public IObjectExtension GetAncestorExtension<R>() {
            var ancestor = GetParent();
            while (ancestor != null) {
                var o = ancestor.GetSourceItem();
                if (o is R) {
                    return ancestor;
                }
                ancestor = ancestor.GetParent();
            }
            return default;
        }

        public W GetAncestorExtension<R, W>() {
            var ancestor = GetParent();
            while (ancestor != null) {
                var o = ancestor.GetSourceItem();
                if (o is R) {
                    if (ancestor is W w) {
                        return w;
                    }
                }
                ancestor = ancestor.GetParent();
            }
            return default;
        }

        /// <summary>
        /// Rejects a null origin. If the origin raises change notifications, this subscribes
        /// through the WPF weak event manager so the origin does not keep this wrapper alive. The
        /// empty property name subscribes to changes of every property.
        /// </summary>
        internal void Construct(ObjectExtensionDescriptor<T> descriptor, T origin) {
            Guard.ThrowArgumentNullException(origin);
            this.Descriptor = descriptor;
            this.Origin = origin;

            if (origin is INotifyPropertyChanged opc) {
                PropertyChangedEventManager.AddListener(opc, this, string.Empty);
            }
        }

        /// <summary>
        /// Called by PropertyChangedEventManager for the subscription made in Construct, so the
        /// event args are always PropertyChangedEventArgs. Returning true reports the event as
        /// handled.
        /// </summary>
        public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e) {
            OnOriginPropertyChanged(sender, (PropertyChangedEventArgs)e);
            return true;
        }

        /// <summary>
        /// Notifying through OnOriginPropertyChanged, not just raising PropertyChanged, means
        /// properties that depend on this one also get their caches cleared and are notified.
        /// </summary>
        internal void SetExtensionValue<V>(ExtensiblePropertyDescriptor descriptor, V value, bool withRaisePropertyChange) {
            Guard.ThrowArgumentNullException(descriptor);
            if (extensionValues == null) {
                extensionValues = new Dictionary<int, object>();
            }
            extensionValues[descriptor.GetHashCode()] = value;
            if (withRaisePropertyChange) {
                OnOriginPropertyChanged(this, new PropertyChangedEventArgs(descriptor.Name));
            }
        }

        /// <summary>
        /// Returns defaultValue when nothing is cached. A stored value must be castable to V, or
        /// the cast throws.
        /// </summary>
        internal V GetExtensionValue<V>(ExtensiblePropertyDescriptor descriptor, V defaultValue) {
            Guard.ThrowArgumentNullException(descriptor);
            if (extensionValues == null) {
                return defaultValue;
            }
            object value = null;
            if (!extensionValues.TryGetValue(descriptor.GetHashCode(), out value)) {
                return defaultValue;
            }
            return (V)value;
        }

        internal bool HasExtensionValue(ExtensiblePropertyDescriptor descriptor) {
            Guard.ThrowArgumentNullException(descriptor);
            if (extensionValues == null) {
                return false;
            }
            return extensionValues.ContainsKey(descriptor.GetHashCode());
        }

        /// <summary>
        /// A null name is passed through as is; bindings treat it as all properties having changed.
        /// </summary>
        internal void RaisePropertyChanged(string name) {
            OnOriginPropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Selection state is held by the root collection, so every item in one tree shares the
        /// same operator. An item outside any collection gets null.
        /// </summary>
        internal SelectionOperator GetSelectorOperator() {
            var collection = ((IObjectExtensionInternal)this).GetRootCollection();
            if (collection == null) {
                return default;
            }
            return collection.SelectionOperator;
        }

        /// <summary>
        /// As with selection, expansion state belongs to the root collection of the tree.
        /// </summary>
        internal ExpandableOperator GetExpandableOperator() {
            var collection = ((IObjectExtensionInternal)this).GetRootCollection();
            if (collection == null) {
                return default;
            }
            return collection.ExpandableOperator;
        }

        /// <summary>
        /// Freezes the descriptor before handing it out. Every read of descriptor metadata in this
        /// class goes through here, not through the Descriptor property.
        /// </summary>
        internal IObjectExtensionDescriptorInternal GetDescriptorInternal() {
            Descriptor.Freeze();
            return Descriptor;
        }

        /// <summary>
        /// Re-raises the change with this wrapper as sender, then handles each property the
        /// descriptor lists as depending on the changed name: its cached value is dropped before it
        /// is notified, so listeners recompute it. The whole pass runs only when a handler is
        /// attached.
        /// </summary>
        private void OnOriginPropertyChanged(object sender, PropertyChangedEventArgs e) {
            var eh = this.PropertyChanged;
            if (eh != null) {
                eh(this, e);

                var dependencies = GetDescriptorInternal().GetDependencies(e.PropertyName);

                foreach (var descriptor in dependencies) {
                    if (descriptor.CacheValue) {
                        if (extensionValues != null && extensionValues.ContainsKey(descriptor.GetHashCode())) {
                            extensionValues.Remove(descriptor.GetHashCode());
                        }
                    }
                    eh(this, new PropertyChangedEventArgs(descriptor.Name));
                }
            }
        }

        #region ICustomTypeDescriptor

        AttributeCollection ICustomTypeDescriptor.GetAttributes() {
            return GetDescriptorInternal().GetAttributes();
        }

        string ICustomTypeDescriptor.GetClassName() {
            return GetDescriptorInternal().GetClassName();
        }

        string ICustomTypeDescriptor.GetComponentName() {
            return GetDescriptorInternal().GetComponentName();
        }

        TypeConverter ICustomTypeDescriptor.GetConverter() {
            return GetDescriptorInternal().GetConverter();
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() {
            return GetDescriptorInternal().GetDefaultEvent();
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() {
            return GetDescriptorInternal().GetDefaultProperty();
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) {
            return GetDescriptorInternal().GetEditor(editorBaseType);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) {
            return GetDescriptorInternal().GetEvents(attributes);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() {
            return GetDescriptorInternal().GetEvents();
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) {
            return GetDescriptorInternal().GetProperties(attributes);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() {
            return GetDescriptorInternal().GetProperties();
        }

        /// <summary>
        /// Returning the wrapper, not Origin, makes property descriptors receive this instance as
        /// their component. That way extensible properties can reach the cache and Origin.
        /// </summary>
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) {
            return this;
        }

        #endregion ICustomTypeDescriptor

        #region INotifyItemInCollection Member

        /// <summary>
        /// Called by a collection before it drops the item. Selection is always cleared, both on
        /// the descriptor property and in the root operator. When the item is deleted, its
        /// expansion state is cleared too. When it is only moved out, the tree is collapsed but the
        /// expanded state is kept, so Adding can restore it.
        /// </summary>
        void INotifyItemInCollection.Removing(object collection, bool deleted) {
            var prop = GetDescriptorInternal();
            if (prop.SelectablePropertyDescriptor != null) {
                if (prop.SelectablePropertyDescriptor.IsSelected(this)) {
                    prop.SelectablePropertyDescriptor.SetSelected(this, false);
                }
            }
            SelectionOperator selectionOperator = GetSelectorOperator();
            if (selectionOperator != null) {
                selectionOperator.SetState(this, false);
            }
            if (deleted) {
                if (prop.ExpandablePropertyDescriptor != null) {
                    if (prop.ExpandablePropertyDescriptor.IsExpanded(this)) {
                        prop.ExpandablePropertyDescriptor.SetExpanded(this, false);
                    }
                }
                ExpandableOperator expandableOperator = GetExpandableOperator();
                if (expandableOperator != null) {
                    expandableOperator.SetState(this, false);
                }
            }
            else {
                ExpandableOperator expandableOperator = GetExpandableOperator();
                if (expandableOperator != null) {
                    expandableOperator.TreeCollapse(this);
                }
            }
        }

        /// <summary>
        /// Initialises selection and expansion from the descriptor and the root operator. For an
        /// existing item being re-added, an expanded state recorded earlier makes the operator
        /// expand its subtree again.
        /// </summary>
        void INotifyItemInCollection.Adding(object collection, bool newItem) {
            var prop = GetDescriptorInternal();
            if (prop.SelectablePropertyDescriptor != null) {
                prop.SelectablePropertyDescriptor.InitSelected(this);
            }

            SelectionOperator selectionOperator = GetSelectorOperator();
            if (selectionOperator != null) {
                selectionOperator.InitSelected(this);
            }

            if (prop.ExpandablePropertyDescriptor != null) {
                prop.ExpandablePropertyDescriptor.InitExpanded(this);
            }

            ExpandableOperator expandableOperator = GetExpandableOperator();
            if (expandableOperator != null) {
                expandableOperator.InitExpanded(this);
                if (!newItem) {
                    if (expandableOperator.GetState(this)) {
                        expandableOperator.TreeExpand(this);
                    }
                }
            }
        }

        #endregion INotifyItemInCollection Member

        #region IDataErrorInfo

        string IDataErrorInfo.Error {
            get {
                return null;
            }
        }

        /// <summary>
        /// The condition parses as (both dictionaries null) or (property name empty), since
        /// &amp;&amp; binds tighter than ||. Otherwise the per-property result and the validator
        /// result for the name are merged. For example, one explicit error plus no validator error
        /// gives a result holding that one error. An empty merge is valid and yields null.
        /// </summary>
        string IDataErrorInfo.this[string property] {
            get {
                if (validationErrorsForProperties == null && this.validationErrors == null || string.IsNullOrEmpty(property)) {
                    return null;
                }

                ValidationResult error = null;
                validationErrorsForProperties?.TryGetValue(property, out error);

                ValidationResult error2 = null;
                validationErrors?.TryGetValue(property, out error2);

                ValidationResult result = new ValidationResult(new[] { error, error2 }.Where(i => i != null));
                if (result.IsValid) {
                    return null;
                }

                return result.ToString();
            }
        }

        internal ValidationResult GetValidationError(string propertyName) {
            ValidationResult error = null;
            this.validationErrorsForProperties?.TryGetValue(propertyName, out error);
            return error;
        }

        /// <summary>
        /// First stores or clears the explicit result for propertyName: an invalid error is stored,
        /// while a null or valid one removes the entry. Then every validator is re-run against
        /// Origin and both validator fields are rebuilt. With withReject set, validator errors for
        /// propertyName itself are left out. For example, with withReject on "Age" and validator
        /// errors for Age, Name and one unnamed, only Name is kept per property, and the unnamed
        /// error goes to validationError.
        /// </summary>
        internal void SetValidationError(PropertyDescriptor propertyDescriptor, string propertyName, ValidationResult error, bool withReject) {
            if (error != null || this.validationErrorsForProperties != null) {
                if (error != null && !error.IsValid) {
                    if (this.validationErrorsForProperties == null) {
                        this.validationErrorsForProperties = new Dictionary<string, ValidationResult>();
                    }
                    this.validationErrorsForProperties[propertyName] = error;
                }
                else if (this.validationErrorsForProperties != null) {
                    if (this.validationErrorsForProperties.ContainsKey(propertyName)) {
                        this.validationErrorsForProperties.Remove(propertyName);
                    }
                    if (!this.validationErrorsForProperties.Any()) {
                        this.validationErrorsForProperties = null;
                    }
                }
            }

            var result = Descriptor.Validators.SelectMany(v => v.Validate(this.Origin).Errors).ToList();

            this.validationErrors = (from e in result
                                     where !string.IsNullOrEmpty(e.PropertyName) && (!withReject || e.PropertyName != propertyName)
                                     group e by e.PropertyName).ToDictionary((System.Linq.IGrouping<string, ValidationError> e) => e.Key, e => new ValidationResult(e));


            if (!this.validationErrors.Any()) {
                this.validationErrors = null;
            }
            this.validationError = new ValidationResult(result.Where(e => e.PropertyName == null));
            if (!this.validationError.Errors.Any()) {
                this.validationError = null;
            }
        }

        #endregion IDataErrorInfo

        #region IObjectExtensionInternal

        /// <summary>
        /// Recursively follows ParentCollection up to the collection that has no parent. Returns
        /// null when the item is in no collection.
        /// </summary>
        private ObjectExtensionCollection GetRootCollection(ObjectExtensionCollection collection) {
            if (collection == null) {
                return null;
            }
            if (collection.ParentCollection == null) {
                return collection;
            }
            return GetRootCollection(collection.ParentCollection);
        }

        ObjectExtensionCollection IObjectExtensionInternal.GetRootCollection() {
            return GetRootCollection(Collection);
        }

        IObjectExtensionDescriptorInternal IObjectExtensionInternal.GetDescriptorInternal() {
            return GetDescriptorInternal();
        }

        /// <summary>
        /// Raises the change even when the value is unchanged.
        /// </summary>
        void IObjectExtensionInternal.UpdateHasChildren(bool hasChildren) {
            HasChildren = hasChildren;
            RaisePropertyChanged("HasChildren");
        }

        /// <summary>
        /// Asks each collection-valued extensible property for its children without using the
        /// result.
        /// </summary>
        void IObjectExtensionInternal.ForceChildren() {
            var collections = GetDescriptorInternal().GetExtensibleDescriptors().OfType<ICollectionExtensiblePropertyDescriptor>();
            foreach (var collectionExtensiblePropertyDescriptor in collections) {
                var enumerable = collectionExtensiblePropertyDescriptor.GetChildren(this);
            }
        }

        /// <summary>
        /// Refreshes every existing child collection; properties with no collection yet are
        /// skipped.
        /// </summary>
        void IObjectExtensionInternal.RefreshChildrenCollection() {
            var collections = GetDescriptorInternal().GetExtensibleDescriptors().OfType<ICollectionExtensiblePropertyDescriptor>();
            foreach (var collectionExtensiblePropertyDescriptor in collections) {
                var collection = collectionExtensiblePropertyDescriptor.GetCollection(this);
                if (collection != null) {
                    collection.Refresh();
                }
            }
        }

        SelectionOperator IObjectExtensionInternal.GetSelectorOperator() {
            return GetSelectorOperator();
        }

        ExpandableOperator IObjectExtensionInternal.GetExpandableOperator() {
            return GetExpandableOperator();
        }

        #endregion

        #endregion Methodes
    }
}
