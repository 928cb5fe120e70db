/*
 * Presents several IEnumerable<T> sources as one flat, read-only list. Each source's items are
 * kept as a contiguous run in a private copy, in the order the sources were added. Adding a source
 * copies its items in. Sources that implement INotifyCollectionChanged are then followed: their
 * Add, Remove and Reset changes are applied to the copy at that source's offset and re-raised as
 * this collection's own events, followed by a Count property change. Offsets are recomputed on
 * each change by counting the items of the sources in front. Replace or Move from a source, and
 * every mutating IList member, throw NotSupportedException.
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
    /// <summary>
    /// 集合组合
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class CompositeCollection<T> : NotificationObject, INotifyCollectionChanged, IEnumerable<T>, IEnumerable, IList<T>, ICollection<T>, IList, ICollection
    {
        /// <summary>
        /// Raised for every change to the merged list, with indexes into the merged list, right
        /// after PreviewCollectionChanged.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        /// <summary>
        /// Receives the same arguments as CollectionChanged and runs before it for each change, so
        /// its handlers see the change first.
        /// </summary>
        public event NotifyCollectionChangedEventHandler PreviewCollectionChanged;
        /// <summary>
        /// Sources in the order they were added. This order decides where each source's run sits in
        /// items, and membership here is what GetStartIndex and GetCount search.
        /// </summary>
        private List<IEnumerable<T>> itemsSources;
        /// <summary>
        /// Flat copy of all source items, one contiguous run per source in itemsSources order. All
        /// reads, enumeration and lookups use this list, never the sources.
        /// </summary>
        private List<T> items = new List<T>();

        /// <summary>
        /// 创建集合组合
        /// </summary>
        public CompositeCollection()
        {
            itemsSources = new List<IEnumerable<T>>();
        }

        /// <summary>
        /// 创建集合组合
        /// </summary>
        public CompositeCollection(params IEnumerable<T>[] itemsSource) : this()
        {
            // A null array adds nothing. Each element goes through AddItemsSource, so a null or
            // repeated element throws there and the elements after it are not added.
            if (itemsSource != null)
                itemsSource.ForEach(AddItemsSource);
        }

        /// <summary>
        /// 添加集合来源
        /// </summary>
        /// <param name="itemsSource"></param>
        public void AddItemsSource(IEnumerable<T> itemsSource)
        {
            Guard.ThrowArgumentNullException(itemsSource);
            // List.Contains compares with Equals, so the same source instance cannot be registered
            // twice.
            if (itemsSources.Contains(itemsSource))
                throw new ArgumentException("ItemsSource already added.");

            // The source must be in itemsSources before AddItems runs, because GetStartIndex
            // throws for a source it cannot find. Being last, it starts after the current counts
            // of the earlier sources: with sources of 3 and 2 items, the new one starts at 5.
            itemsSources.Add(itemsSource);
            // The source is copied to a list, so any IEnumerable<T> can be added.
            AddItems(itemsSource, itemsSource.ToList(), IsCountOne(itemsSource), 0);
            // Sources without INotifyCollectionChanged keep the snapshot copied above; later
            // changes to them are not seen.
            if (itemsSource is INotifyCollectionChanged notifySource)
                notifySource.CollectionChanged += OnSourceCollectionChanged;
        }

        /// <summary>
        /// 移除集合来源
        /// </summary>
        /// <param name="itemsSource"></param>
        public void RemoveItemsSource(IEnumerable<T> itemsSource)
        {
            Guard.ThrowArgumentNullException(itemsSource);
            if (!itemsSources.Contains(itemsSource))
                throw new ArgumentOutOfRangeException();

            // Unsubscribing first means no change from the source can arrive while its run is
            // being removed.
            if (itemsSource is INotifyCollectionChanged notifySource)
                notifySource.CollectionChanged -= OnSourceCollectionChanged;

            // ResetItems has to run while the source is still registered, since GetStartIndex and
            // GetCount need to find it. With no newItems passed, it only removes the run.
            ResetItems(itemsSource);

            itemsSources.Remove(itemsSource);
        }

        /// <summary>
        /// 重置集合
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="newItems"></param>
        /// <param name="countIsOne"></param>
        private void ResetItems(object sender, IEnumerable<T> newItems = null, bool countIsOne = false)
        {
            // GetCount reads the source's current Count(), and that number is used as the length
            // of its run in items.
            int count = GetCount(sender);
            RemoveItems(sender, 0, count);
            if (newItems != null)
                AddItems(sender, (IList)newItems, countIsOne, 0);
        }

        /// <summary>
        /// 添加集合
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="newItems"></param>
        /// <param name="countIsOne"></param>
        /// <param name="originStartIndex"></param>
        private void AddItems(object sender, IList newItems, bool countIsOne, int originStartIndex)
        {
            // originStartIndex is a position inside the source; adding the run's offset turns it
            // into a position in items. Example: with sources of 3 and 2 items, the second raises
            // Add at index 1, GetStartIndex returns 3, and the item is inserted at 4.
            int offset = GetStartIndex(sender);
            int index = offset + originStartIndex;

            // A single item is reported as a single-item Add event; otherwise each item gets its
            // own single-item Add event.
            if (countIsOne)
            {
                // Only the first element is read; both callers set countIsOne only when the list
                // holds exactly one item.
                T newItem = (T)newItems[0];
                items.Insert(index, newItem);
                RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, index));
            }
            else
            {
                // OfType<T> keeps only elements of type T. Each one is inserted one place after
                // the previous, so source order is kept and each event carries its own merged
                // index.
                List<T> newItem = newItems.OfType<T>().ToList();
                for (int i = 0; i < newItem.Count; i++)
                {
                    items.Insert(index + i, newItem[i]);
                    RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem[i], index + i));
                }
            }

            // Count is reported once per call, after all Add events of the call.
            RaisePropertyChanged(() => Count);
        }

        /// <summary>
        /// 移除集合
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="originStartIndex"></param>
        /// <param name="count"></param>
        private void RemoveItems(object sender, int originStartIndex, int count)
        {
            // The source-relative start is shifted by the run offset, as in AddItems. A count of
            // one is reported as a single-item Remove. Any other count removes the whole range at
            // once and reports it as one Remove carrying the removed list and its start index.
            int start = GetStartIndex(sender);
            int index = start + originStartIndex;

            if (count == 1)
            {
                T newItem = items[index];
                items.RemoveAt(index);
                RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, newItem, index));
            }
            else
            {
                var newItem = items.GetRange(index, count);
                items.RemoveRange(index, count);
                RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, newItem, index));
            }

            RaisePropertyChanged(() => Count);
        }

        /// <summary>
        /// 源集合更改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // sender must be a registered source, or GetStartIndex throws. Each handled case
            // translates the source's indexes into merged indexes and re-raises the change with
            // this collection as sender.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // A one-item NewItems list takes the single-item path in AddItems.
                    AddItems(sender, e.NewItems, e.NewItems.Count == 1, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Only the count of OldItems is used; the removed values are read from the
                    // merged list at the translated index.
                    RemoveItems(sender, e.OldStartingIndex, e.OldItems.Count);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // Replace and Move are refused, so a source that sends them throws back into
                    // the source's own change code.
                    throw new NotSupportedException();
                case NotifyCollectionChangedAction.Reset:
                    {
                        int start = GetStartIndex(sender);
                        // A Reset carries no old count, so the run length is derived as everything
                        // in items minus the current counts of the other sources. Example: items
                        // holds 7 and the other sources hold 4, so the 3 items from start are the
                        // old run.
                        int oldCount = items.Count - itemsSources.Where(s => s != sender).Sum(s => s.Count());
                        items.RemoveRange(start, oldCount);
                        // The run is refilled by enumerating the source as it is now, and
                        // consumers get one Reset instead of per-item events.
                        items.InsertRange(start, (IEnumerable<T>)sender);
                        RaiseCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        RaisePropertyChanged(() => Count);
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    throw new NotSupportedException();
                default:
                    break;
            }
        }

        /// <summary>
        /// 检查是否是1
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        private bool IsCountOne(IEnumerable<T> items)
        {
            // Null and empty both give false. Enumeration stops at the second item, so at most two
            // items of a long or lazy sequence are read.
            if (items == null)
                return false;

            int count = 0;
            foreach (T item in items)
            {
                count++;
                if (count > 1)
                    break;
            }

            return count == 1;
        }

        /// <summary>
        /// 获取开始索引
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        private int GetStartIndex(object sender)
        {
            // Sums Count() over every source in front of sender, enumerating each one, and matches
            // sender by reference. A sender that is not registered throws ArgumentException.
            Guard.ThrowArgumentNullException(sender);

            int count = 0;
            foreach (var sourceItem in itemsSources)
            {
                if (sourceItem == sender)
                    return count;

                count += sourceItem.Count();
            }
            throw new ArgumentException("Invalid items source.");
        }

        /// <summary>
        /// 获取数量
        /// </summary>
        /// <param name="sender"></param>
        /// <returns></returns>
        private int GetCount(object sender)
        {
            // Returns the source's own current Count(), not the length of its run in items. An
            // unregistered sender throws.
            Guard.ThrowArgumentNullException(sender);

            foreach (var sourceItem in itemsSources)
            {
                if (sourceItem == sender)
                    return sourceItem.Count();
            }
            throw new ArgumentException("Invalid items source.");
        }

        /// <summary>
        /// 引发集合更改
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RaiseCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Preview handlers always get the event before regular handlers, and both receive the
            // same args instance.
            if (PreviewCollectionChanged != null)
                PreviewCollectionChanged(sender, e);
            if (CollectionChanged != null)
                CollectionChanged(sender, e);
        }

        #region IEnumerable
        public IEnumerator<T> GetEnumerator()
        {
            // Enumerates the merged copy, not the sources.
            return ((IList<T>)items).GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region IList<T>
        /// <summary>
        /// 长度
        /// </summary>
        public int Count => items.Count;
        /// <summary>
        /// The getter reads the merged copy. The setter throws, as do Insert, RemoveAt, Add, Clear
        /// and Remove below, so the content changes only through the sources.
        /// </summary>
        public T this[int index] { get { return items[index]; } set { throw new NotSupportedException(); } }
        public int IndexOf(T item)
        {
            return items.IndexOf(item);
        }
        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }
        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }
        public void Add(T item)
        {
            throw new NotSupportedException();
        }
        public void Clear()
        {
            throw new NotSupportedException();
        }
        public bool Contains(T item)
        {
            return items.Contains(item);
        }
        public void CopyTo(T[] array, int arrayIndex)
        {
            int index = arrayIndex;
            // Writes in merged order starting at arrayIndex. An array that is too short makes the
            // array indexer throw after the earlier elements have been written.
            foreach (T item in this)
                array[arrayIndex++] = item;
        }
        public bool Remove(T item)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Reported as read-only to match the throwing mutators.
        /// </summary>
        public bool IsReadOnly => true;
        #endregion

        #region IList
        bool IList.IsReadOnly => true;
        /// <summary>
        /// Not fixed-size, because the sources can still grow or shrink the list.
        /// </summary>
        bool IList.IsFixedSize => false;
        int ICollection.Count => items.Count;
        /// <summary>
        /// SyncRoot and IsSynchronized throw instead of returning values.
        /// </summary>
        object ICollection.SyncRoot => throw new NotSupportedException();
        bool ICollection.IsSynchronized => throw new NotSupportedException();
        object IList.this[int index] { get { return items[index]; } set { throw new NotSupportedException(); } }
        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }
        bool IList.Contains(object value)
        {
            // value is cast to T, so an object of an unrelated type throws InvalidCastException
            // instead of returning false; the same holds for IndexOf.
            return items.Contains((T)value);
        }
        void IList.Clear()
        {
            throw new NotSupportedException();
        }
        int IList.IndexOf(object value)
        {
            return items.IndexOf((T)value);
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
        void ICollection.CopyTo(Array array, int arrayIndex)
        {
            int index = arrayIndex;
            // Array.SetValue stores each item into the untyped array; an array whose element type
            // cannot hold T throws.
            foreach (T item in this)
                array.SetValue(item, arrayIndex++);
        }
        #endregion
    }
}
