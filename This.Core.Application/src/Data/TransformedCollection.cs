/*
 * Exposes a transformed view of a source sequence as a read-only bindable list. Each source item
 * goes through OnCreateTransformedObject into transformedItems, which keeps the source order. When
 * a subclass turns on filtering or sorting, a second list, targetItems, holds the visible subset,
 * and every list member reads whichever list TargetItems selects. Changes from an
 * INotifyCollectionChanged source are mirrored item by item, and the Sync and Refresh methods
 * bring the lists back in line on demand. Bulk operations set blockNotification and queue per-item
 * add and remove callbacks, then flush them after a single Reset event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using This.Internal;
using This.ViewModels;

namespace This.Data
{
    public class TransformedCollection<T, R> : NotificationObject, INotifyCollectionChanged, IList<R>, IList, ITransformedCollection
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        /// <summary>
        /// Holds one transformed entry per transformed source item, kept in source order; it is the
        /// visible list unless a filter or sort is active.
        /// </summary>
        private List<R> transformedItems = new List<R>();
        /// <summary>
        /// Visible subset when HasFilter or HasSort is true: filtered, and either kept in
        /// source-relative order or sorted.
        /// </summary>
        private List<R> targetItems = new List<R>();

        /// <summary>
        /// While true, CollectionChanged is suppressed and NotifyAdding/NotifyRemoving queue their
        /// callbacks instead of running them.
        /// </summary>
        private bool blockNotification;

        private IEnumerable<T> itemsSource;
        private Func<T, R> transformFunction;


        /// <summary>
        /// transformFunction is assigned before ItemsSource because the ItemsSource setter calls
        /// RefreshSource, which transforms every source item immediately.
        /// </summary>
        public TransformedCollection(IEnumerable<T> itemsSource, Func<T, R> transformFunction)
        {
            Guard.ThrowArgumentNullException(itemsSource);
            Guard.ThrowArgumentNullException(transformFunction);

            this.transformFunction = transformFunction;

            ItemsSource = itemsSource;
        }

        /// <summary>
        /// Leaves transformFunction unset, so transforming non-null items depends on an override of
        /// OnCreateTransformedObject.
        /// </summary>
        protected TransformedCollection(IEnumerable<T> itemsSource)
        {
            Guard.ThrowArgumentNullException(itemsSource);

            ItemsSource = itemsSource;
        }

        /// <summary>
        /// ItemsSource stays null, so the collection is empty until a subclass or caller assigns a
        /// source.
        /// </summary>
        protected TransformedCollection()
        { }

        #region Properties

        public IEnumerable<T> ItemsSource
        {
            get
            {
                return itemsSource;
            }

            // Detaches from the previous source before storing the new one, so a replaced source
            // no longer drives this collection; RefreshSource then rebuilds the lists and hooks
            // the new source.
            set
            {
                if (itemsSource is INotifyCollectionChanged)
                    ((INotifyCollectionChanged)ItemsSource).CollectionChanged -= OnSourceCollectionChanged;

                SetProperty(value, out itemsSource, () => ItemsSource);

                RefreshSource();
            }
        }

        /// <summary>
        /// Chooses the visible list; with the default HasFilter and HasSort both false, callers see
        /// transformedItems directly.
        /// </summary>
        protected List<R> TargetItems
        {
            get
            {
                return (HasFilter || HasSort) ? targetItems : transformedItems;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reapplies FilterPredicate to every transformed item and changes targetItems only by the
        /// difference. For example, if 600 items now fail the filter, refreshBulk is true, so
        /// per-item events are suppressed and a single Reset is raised. Their removal callbacks are
        /// queued and run afterward. Sorting alone does not trigger a refresh.
        /// </summary>
        public void Refresh()
        {
            if (!HasFilter)
                return;

            OnRefreshing();

            var filteredItems = new HashSet<R>();
            var availableItems = new HashSet<R>();

            // Sets are used so that the membership tests in the two diff queries below are cheap
            // lookups rather than list scans.
            filteredItems.AddRange(transformedItems.Where(FilterPredicate));
            availableItems.AddRange(targetItems);

            var removeItems = availableItems.Where(f => !filteredItems.Contains(f)).ToList();
            var addItems = filteredItems.Where(f => !availableItems.Contains(f)).ToList();
            bool refreshBulk = removeItems.Count > 500 || addItems.Count > 500;

            blockNotification = refreshBulk;
            PrepareNotifyItems();

            removeItems.ForEach(f => RemoveTargetItem(f, false));
            // isNewItem is false because these items already existed and only became visible
            // again.
            addItems.ForEach(f => AddTargetItemWithoutFilterPredicate(f, false));

            blockNotification = false;
            if (refreshBulk)
                RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            EndNotifyItems();

            RaisePropertyChanged(() => Count);
            RaisePropertyChanged(() => HasAny);
            RaisePropertyChanged(() => IsEmpty);

            OnRefreshed();
        }

        public void SyncWithSource()
        {
            DoSyncWithSource();
        }

        /// <summary>
        /// Recurses into child collections only when DoSyncWithSource found no order difference;
        /// when it did, RefreshSource has already rebuilt every item and the method returns.
        /// </summary>
        public void SyncWithSourceDeep()
        {
            if (DoSyncWithSource())
                return;

            foreach (var translated in transformedItems.ToList())
            {
                var childCollections = GetChildrenCollections(translated);
                if (childCollections == null)
                    continue;

                childCollections.ForEach(c => c.SyncWithSourceDeep());
            }
        }

        public void RefreshProperty(string name)
        {
            foreach (var translated in transformedItems.ToList())
            {
                DoRefreshProperty(translated, name);
            }
        }

        public void RefreshPropertyDeep(string name)
        {
            foreach (var translated in transformedItems.ToList())
            {
                DoRefreshProperty(translated, name);

                var childCollections = GetChildrenCollections(translated);
                if (childCollections == null)
                    continue;

                childCollections.ForEach(c => c.RefreshPropertyDeep(name));
            }
        }

        public void RefreshPropertiesDeep()
        {
            foreach (var translated in transformedItems.ToList())
            {
                DoRefreshProperties(translated);

                var childCollections = GetChildrenCollections(translated);
                if (childCollections == null)
                    continue;

                childCollections.ForEach(c => c.RefreshPropertiesDeep());
            }
        }

        #endregion

        #region Overrides

        protected virtual void DoRefreshProperty(R translated, string name)
        {
        }

        protected virtual void DoRefreshProperties(R translated)
        {
        }

        protected virtual void OnRefreshing()
        {
        }

        protected virtual void OnRefreshed()
        {
        }

        protected virtual void OnRefreshSource()
        {
        }

        /// <summary>
        /// A null source item yields default(R) without calling transformFunction.
        /// </summary>
        protected virtual R OnCreateTransformedObject(T item)
        {
            if (item == null)
                return default(R);

            var transformed = transformFunction(item);

            return transformed;
        }

        /// <summary>
        /// Maps a transformed item back to its source object; DoSyncWithSource uses it to match
        /// items, and a null result marks an item that is never removed during sync.
        /// </summary>
        protected virtual T GetSourceObject(R item)
        {
            return default(T);
        }

        /// <summary>
        /// A null result means the item has no nested collections for the Deep methods to recurse
        /// into.
        /// </summary>
        protected virtual IEnumerable<ITransformedCollection> GetChildrenCollections(R item)
        {
            return null;
        }

        protected virtual bool HasFilter
        {
            get
            {
                return false;
            }
        }

        protected virtual bool HasSort
        {
            get
            {
                return false;
            }
        }

        protected virtual bool FilterPredicate(R item)
        {
            return true;
        }

        /// <summary>
        /// Used as a comparer: negative sorts item1 first, positive sorts item2 first, zero treats
        /// them as equal.
        /// </summary>
        protected virtual int SortPredicate(R item1, R item2)
        {
            return 0;
        }

        protected virtual void OnItemAdding(R item)
        { }

        protected virtual void OnItemAdded(R item)
        { }

        protected virtual void OnItemRemoving(R item)
        { }

        #endregion

        #region Functions

        protected R CreateTransformedObject(T item)
        {
            var transformedItem = OnCreateTransformedObject(item);

            return transformedItem;
        }

        /// <summary>
        /// Lazy iterator that skips null transforms, so its output can be shorter than the source;
        /// used for full rebuilds and for adding single items.
        /// </summary>
        protected IEnumerable<R> TranformCollection(IEnumerable<T> sourceItems)
        {
            foreach (var item in sourceItems)
            {
                var transformed = CreateTransformedObject(item);
                if (transformed == null)
                    continue;

                yield return transformed;
            }
        }

        /// <summary>
        /// Casts each element to T and keeps null transforms, so each result lines up with its
        /// position in the source change event.
        /// </summary>
        protected IEnumerable<R> TranformCollection(IList sourceItems)
        {
            foreach (T item in sourceItems)
            {
                yield return CreateTransformedObject(item);
            }
        }

        /// <summary>
        /// Runs in three passes. The first removes items whose source object has left the source;
        /// index advances only when an item is kept, because each removal shifts the next item into
        /// the current slot. The second inserts items for unused source objects at their source
        /// index. The third compares the order position by position and rebuilds everything on a
        /// mismatch. Returns true only when that rebuild happened.
        /// </summary>
        protected bool DoSyncWithSource()
        {
            if (ItemsSource == null)
                return false;

            var itemSourceSet = new HashSet<T>(ItemsSource);

            int index = 0;
            foreach (var translated in transformedItems.ToList())
            {
                var subj = GetSourceObject(translated);
                if (subj != null && !itemSourceSet.Contains(subj))
                    RemoveItems(index, 1, deleted: true);
                else
                    index++;
            }

            var usedItemSource = new HashSet<T>(transformedItems.Select(GetSourceObject));

            index = 0;
            foreach (var subj in ItemsSource.ToList())
            {
                if (subj != null && !usedItemSource.Contains(subj))
                    AddItems(TranformCollection(subj.AsEnumerable()), index);
                index++;
            }

            bool hasDifference = false;

            var itemSourceList = ItemsSource.ToList();
            var usedList = transformedItems.Select(GetSourceObject).ToList();

            // Order is checked only when the counts match; if they differ, hasDifference stays
            // false and no rebuild happens. Null source entries are skipped in the comparison.
            if (itemSourceList.Count == usedList.Count)
            {
                for (int i = 0; i < itemSourceList.Count; i++)
                {
                    var item1 = itemSourceList[i];
                    var item2 = usedList[i];

                    if (item1 != null && !item1.Equals(item2))
                    {
                        hasDifference = true;
                        break;
                    }
                }
            }

            if(hasDifference)
                RefreshSource();

            RaisePropertyChanged(() => Count);
            RaisePropertyChanged(() => HasAny);
            RaisePropertyChanged(() => IsEmpty);

            return hasDifference;
        }

        public void RefreshSource()
        {
            OnRefreshSource();

            // Rebuilds both lists from scratch; a null source leaves the collection empty.
            ResetItems(ItemsSource != null ? TranformCollection(ItemsSource) : null);

            // Hooks the current source on every call, removing any earlier handler first so only
            // one stays attached.
            if (ItemsSource is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)ItemsSource).CollectionChanged -= OnSourceCollectionChanged;
                ((INotifyCollectionChanged)ItemsSource).CollectionChanged += OnSourceCollectionChanged;
            }
        }

        /// <summary>
        /// Inserts at the source index in transformedItems. With a filter or sort active,
        /// visibility and the visible index are decided by AddTargetItem; otherwise startIndex is
        /// the visible index as well.
        /// </summary>
        private void AddItem(R newItem, int startIndex)
        {
            transformedItems.Insert(startIndex, newItem);

            if (HasFilter || HasSort)
            {
                AddTargetItem(newItem);
                return;
            }

            RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, startIndex));
            NotifyAdding(newItem, newItem: true);
        }

        /// <summary>
        /// Increments the index per item so a batch lands contiguously: inserting three items at 4
        /// fills positions 4, 5 and 6.
        /// </summary>
        private void AddItems(IEnumerable<R> newItems, int startIndex)
        {
            var index = startIndex;
            foreach (var item in newItems)
                AddItem(item, index++);

            RaisePropertyChanged(() => Count);
            RaisePropertyChanged(() => HasAny);
            RaisePropertyChanged(() => IsEmpty);
        }

        /// <summary>
        /// Removal callbacks run before the Remove event, the reverse of the add order in AddItem.
        /// </summary>
        private void RemoveItem(int index, bool deleted)
        {
            var removedItem = transformedItems[index];
            transformedItems.RemoveAt(index);

            if (HasFilter || HasSort)
            {
                RemoveTargetItem(removedItem, deleted);
                return;
            }

            NotifyRemoving(removedItem, deleted);
            RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItem, index));
        }

        /// <summary>
        /// Always removes at startIndex because each removal shifts the list. For example,
        /// startIndex 2 with count 3 removes the items originally at 2, 3 and 4.
        /// </summary>
        private void RemoveItems(int startIndex, int count, bool deleted)
        {
            for (int index = startIndex; index < startIndex + count; index++)
                RemoveItem(startIndex, deleted);

            RaisePropertyChanged(() => Count);
            RaisePropertyChanged(() => HasAny);
            RaisePropertyChanged(() => IsEmpty);
        }

        private void AddTargetItem(R newItem)
        {
            if (!FilterPredicate(newItem))
                return;

            AddTargetItemWithoutFilterPredicate(newItem, true);
        }

        /// <summary>
        /// The event carries the index within targetItems, which can differ from the item's index
        /// in transformedItems.
        /// </summary>
        private void AddTargetItemWithoutFilterPredicate(R newItem, bool isNewItem)
        {
            var index = GetInsertIndex(newItem);

            targetItems.Insert(index, newItem);

            int startIndex = index;

            RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, startIndex));
            NotifyAdding(newItem, isNewItem);
        }

        private int GetInsertIndex(R newItem)
        {
            if (HasSort)
                return GetSortedInsertIndex(newItem, new Sorter(SortPredicate));

            return GetFilterInsertIndex(newItem);
        }

        /// <summary>
        /// Keeps targetItems in the same relative order as transformedItems. The first source item
        /// goes to 0 and the last goes to the end. Otherwise, it takes the first item from
        /// GetRangeRevert(sourceIndex - 1, 0) that is already visible and inserts right after it;
        /// if there is none, it inserts at 0.
        /// </summary>
        private int GetFilterInsertIndex(R newItem)
        {
            if (transformedItems.Count == 0)
                throw new IndexOutOfRangeException();

            if (transformedItems.First().Equals(newItem))
                return 0;
            if (transformedItems.Last().Equals(newItem))
                return targetItems.Count;

            var sourceIndex = transformedItems.IndexOf(newItem);
            var existingItem = transformedItems.GetRangeRevert(sourceIndex - 1, 0).FirstOrDefault(i => targetItems.Contains(i));

            if (existingItem == null)
                return 0;

            var result = targetItems.IndexOf(existingItem) + 1;
            if (result < 0)
                return targetItems.Count;

            return result;
        }

        /// <summary>
        /// Requires targetItems to be sorted by the same comparer. BinarySearch returns the
        /// complement of the insertion point on a miss, and ~ recovers it, so -3 becomes 2.
        /// </summary>
        private int GetSortedInsertIndex(R newItem, IComparer<R> comparer)
        {
            Guard.ThrowArgumentNullException(comparer);
            Guard.ThrowArgumentNullException(newItem);

            var result = targetItems.BinarySearch(newItem, comparer);
            if (result < 0)
                result = ~result;

            return result;
        }

        /// <summary>
        /// An item not present in the visible list, for example one excluded by the filter, is
        /// dropped silently with no callbacks or event.
        /// </summary>
        private void RemoveTargetItem(R removedItem, bool deleted)
        {
            var index = TargetItems.IndexOf(removedItem);

            if (index < 0)
                return;

            TargetItems.RemoveAt(index);

            NotifyRemoving(removedItem, deleted);
            RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removedItem, index));
        }

        /// <summary>
        /// Suppresses events for the whole rebuild, raises one Reset, then flushes the queued
        /// removal callbacks before the queued add callbacks.
        /// </summary>
        private void ResetItems(IEnumerable<R> newItems = null)
        {
            blockNotification = true;
            PrepareNotifyItems();

            if (transformedItems.Count > 0)
                ClearItems();

            targetItems.Clear();

            if (newItems != null)
                AddItems(newItems, 0);

            blockNotification = false;
            RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            EndNotifyItems();
        }

        private void ClearItems()
        {
            // Captured before clearing so the Reset below is raised only if something was visible.
            bool hasElements = TargetItems.Count > 0;

            TargetItems.ForEach(i => NotifyRemoving(i, deleted: true));
            TargetItems.Clear();
            transformedItems.Clear();
            targetItems.Clear();

            if (hasElements)
                RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

            RaisePropertyChanged(() => Count);
            RaisePropertyChanged(() => HasAny);
            RaisePropertyChanged(() => IsEmpty);
        }

        /// <summary>
        /// Relies on the source index matching the index in transformedItems. A source Reset
        /// empties this collection without re-reading the source, and Replace and Move throw
        /// NotSupportedException.
        /// </summary>
        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddItems(TranformCollection(e.NewItems), e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RemoveItems(e.OldStartingIndex, e.OldItems.Count, deleted: true);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    throw new NotSupportedException();
                case NotifyCollectionChangedAction.Reset:
                    ResetItems();
                    break;
                case NotifyCollectionChangedAction.Move:
                    throw new NotSupportedException();
                default:
                    break;
            }
        }

        /// <summary>
        /// These lists are non-null only during a blocked batch started by PrepareNotifyItems; at
        /// other times the callbacks run immediately.
        /// </summary>
        private List<NotifyItem> notifyAddItems;
        private List<NotifyItem> notifyRemoveItems;

        private void PrepareNotifyItems()
        {
            notifyAddItems = blockNotification ? new List<NotifyItem>() : null;
            notifyRemoveItems = blockNotification ? new List<NotifyItem>() : null;
        }

        private void EndNotifyItems()
        {
            notifyRemoveItems?.ForEach(i => NotifyRemoving(i.Item, i.State));
            notifyAddItems?.ForEach(i => NotifyAdding(i.Item, i.State));

            notifyAddItems = null;
            notifyRemoveItems = null;
        }

        /// <summary>
        /// When not queued, the callbacks run in this order: OnItemAdding, then the item's own
        /// Adding if it implements INotifyItemInCollection, then OnItemAdded. newItem is false when
        /// a filter refresh re-exposes an existing item.
        /// </summary>
        private void NotifyAdding(R item, bool newItem)
        {
            if (blockNotification && notifyAddItems != null)
            {
                notifyAddItems.Add(new NotifyItem(item, newItem));
            }
            else
            {
                OnItemAdding(item);

                var notifyItem = item as INotifyItemInCollection;
                if (notifyItem != null)
                    notifyItem.Adding(this, newItem);

                OnItemAdded(item);
            }
        }

        private void NotifyRemoving(R item, bool deleted)
        {
            if (blockNotification && notifyRemoveItems != null)
            {
                notifyRemoveItems.Add(new NotifyItem(item, deleted));
            }
            else
            {
                OnItemRemoving(item);

                var notifyItem = item as INotifyItemInCollection;
                if (notifyItem != null)
                    notifyItem.Removing(this, deleted);
            }
        }

        private void RaiseCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null && !blockNotification)
                CollectionChanged(sender, e);
        }

        #region Sorter

        /// <summary>
        /// Adapts SortPredicate to IComparer&lt;R&gt; so List.BinarySearch can use it.
        /// </summary>
        private class Sorter : IComparer<R>
        {
            private Func<R, R, int> sortFunc;

            public Sorter(Func<R, R, int> sortFunc)
            {
                this.sortFunc = sortFunc;
            }

            public int Compare(R x, R y)
            {
                return sortFunc(x,y);
            }
        }

        #endregion

        #region NotifyItem

        private class NotifyItem
        {
            public R Item;
            /// <summary>
            /// For queued adds this is the newItem flag; for queued removals it is the deleted
            /// flag.
            /// </summary>
            public bool State;

            public NotifyItem(R item, bool state)
            {
                this.Item = item;
                this.State = state;
            }
        }

        #endregion

        #endregion

        #region IList

        /// <summary>
        /// Every read member below goes through TargetItems, so it sees only the filtered or sorted
        /// view; all mutators throw NotSupportedException because contents follow ItemsSource
        /// alone.
        /// </summary>
        public IEnumerator<R> GetEnumerator()
        {
            return TargetItems.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool IsEmpty
        {
            get
            {
                return TargetItems.Count == 0;
            }
        }

        public bool HasAny
        {
            get
            {
                return !IsEmpty;
            }
        }

        public int Count
        {
            get
            {
                return TargetItems.Count;
            }
        }

        public R this[int index]
        {
            get
            {
                return TargetItems[index];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public int IndexOf(R item)
        {
            return TargetItems.IndexOf(item);
        }

        public void Insert(int index, R item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public void Add(R item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(R item)
        {
            return TargetItems.Contains(item);
        }

        public void CopyTo(R[] array, int index)
        {
            foreach (var item in TargetItems)
                array.SetValue(item, index++);
        }

        public bool Remove(R item)
        {
            throw new NotSupportedException();
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The value is cast to R, so a value of an unrelated type throws InvalidCastException
        /// rather than returning false.
        /// </summary>
        bool IList.Contains(object value)
        {
            return TargetItems.Contains((R)value);
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        int IList.IndexOf(object value)
        {
            return TargetItems.IndexOf((R)value);
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            foreach (var item in TargetItems)
                array.SetValue(item, index++);
        }

        bool IList.IsReadOnly
        {
            get
            {
                return true;
            }
        }

        bool IList.IsFixedSize
        {
            get
            {
                return true;
            }
        }

        int ICollection.Count
        {
            get
            {
                return Count;
            }
        }

        object ICollection.SyncRoot
        {
            get
            {
                return ((System.Collections.ICollection)TargetItems).SyncRoot;
            }
        }

        bool ICollection.IsSynchronized
        {
            get
            {
                return true;
            }
        }

        object IList.this[int index]
        {
            get
            {
                return TargetItems[index];
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion
    }
}
