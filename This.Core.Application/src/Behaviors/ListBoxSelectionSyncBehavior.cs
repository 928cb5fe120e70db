/*
 * Keeps a ListBox's SelectedItems and a bound IList in step in both directions. When the
 * SelectedItems property is set, or when the behavior attaches, the ListBox selection is rebuilt
 * from the list. Handlers are then hooked on the list's CollectionChanged (when the list raises
 * it) and on the ListBox's SelectionChanged. After that, a change on either side is replayed item
 * by item onto the other, and the two flags block the echo that each write would otherwise cause.
 * The ListBox is AssociatedObject, or, before attach, the instance passed to the constructor.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace This.Behaviors
{
    public class ListBoxSelectionSyncBehavior : Behavior<ListBox>
    {
        /// <summary>
        /// The ListBox passed to the constructor. SelectedItemsChanged and SourceCollectionChanged
        /// fall back to it whenever AssociatedObject is still null.
        /// </summary>
        private ListBox target;

        public ListBoxSelectionSyncBehavior(ListBox target)
        {
            this.target = target;
        }

        public ListBoxSelectionSyncBehavior()
        {

        }

        /// <summary>
        /// This is a regular dependency property of the behavior, not an attached one, so the
        /// binding is set on the behavior object itself.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems",
                                                                                           typeof(IList),
                                                                                           typeof(ListBoxSelectionSyncBehavior),
                                                                                           new UIPropertyMetadata(null, SelectedItemsChanged));

        public IList SelectedItems
        {
            get { return (IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            // Clear selected items and add new binding selected items
            if (SelectedItems != null)
            {
                // Runs when the list was set before attach; handlers are hooked here because
                // SelectedItemsChanged may have found no ListBox at that time.
                AssociatedObject.SelectedItems.Clear();
                foreach (object item in SelectedItems)
                {
                    AssociatedObject.SelectedItems.Add(item);
                }

                var sourceCollection = SelectedItems as INotifyCollectionChanged;
                if (sourceCollection != null)
                {
                    // Unsubscribing before subscribing keeps a single handler when
                    // SelectedItemsChanged has already hooked the same collection, for example
                    // when the ListBox came through the constructor.
                    sourceCollection.CollectionChanged -= SourceCollectionChanged;
                    sourceCollection.CollectionChanged += SourceCollectionChanged;
                }

                AssociatedObject.SelectionChanged -= ListBoxSelectionChanged;
                AssociatedObject.SelectionChanged += ListBoxSelectionChanged;
            }
        }

        protected override void OnDetaching()
        {
            // Only the collection currently held in SelectedItems is unhooked.
            var sourceCollection = SelectedItems as INotifyCollectionChanged;
            if (sourceCollection != null)
                sourceCollection.CollectionChanged -= SourceCollectionChanged;

            if (AssociatedObject != null)
                AssociatedObject.SelectionChanged -= ListBoxSelectionChanged;

            base.OnDetaching();
        }

        /// <summary>
        /// _isUpdatingTarget is true while this code writes to the ListBox, so
        /// ListBoxSelectionChanged ignores the SelectionChanged those writes raise.
        /// _isUpdatingSource does the same for writes into the bound list, which
        /// SourceCollectionChanged then skips.
        /// </summary>
        private bool _isUpdatingTarget;
        private bool _isUpdatingSource;

        private static void SelectedItemsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ListBoxSelectionSyncBehavior behavior = o as ListBoxSelectionSyncBehavior;
            if (behavior == null)
                return;

            // With no ListBox available yet, the change is applied later by OnAttached.
            var target = behavior.AssociatedObject ?? behavior.target;
            if (target == null)
                return;

            var oldSourceCollection = e.OldValue as INotifyCollectionChanged;
            var newSourceCollection = e.NewValue as INotifyCollectionChanged;

            // SelectionChanged is unhooked whenever there was an old list and hooked again
            // whenever there is a new one.
            if (e.OldValue != null)
            {
                target.SelectionChanged -= behavior.ListBoxSelectionChanged;
            }

            if (oldSourceCollection != null)
            {
                oldSourceCollection.CollectionChanged -= behavior.SourceCollectionChanged;
            }

            if (newSourceCollection != null)
            {
                // The selection is replaced entirely. A list that is not INotifyCollectionChanged
                // skips this block, so its items are copied into the ListBox only by OnAttached.
                target.SelectedItems.Clear();
                behavior._isUpdatingTarget = true;
                foreach (var item in (IEnumerable)newSourceCollection)
                    target.SelectedItems.Add(item);
                behavior._isUpdatingTarget = false;

                newSourceCollection.CollectionChanged += behavior.SourceCollectionChanged;
            }

            if (e.NewValue != null)
            {
                target.SelectionChanged += behavior.ListBoxSelectionChanged;
            }
        }

        private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Skips the CollectionChanged raised by ListBoxSelectionChanged's own writes into the
            // list.
            if (_isUpdatingSource)
                return;

            try
            {
                _isUpdatingTarget = true;

                var listBox = AssociatedObject ?? target;
                // Returning here still runs the finally, so the flag is reset.
                if (listBox == null)
                    return;

                // A Reset event carries no OldItems, so the whole selection is cleared. For
                // example, Clear() on an ObservableCollection raises Reset and deselects
                // everything.
                if (e.Action == NotifyCollectionChangedAction.Reset)
                    listBox.SelectedItems.Clear();

                // Replace and Move list items in both OldItems and NewItems, so those items are
                // removed and then added again.
                if (e.OldItems != null)
                {
                    foreach (var item in e.OldItems)
                        listBox.SelectedItems.Remove(item);
                }

                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems)
                        listBox.SelectedItems.Add(item);
                }
            }
            finally
            {
                _isUpdatingTarget = false;
            }
        }

        private void ListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingTarget)
                return;

            IList selectedItems = SelectedItems;
            if (selectedItems == null)
                return;

            try
            {
                _isUpdatingSource = true;

                // Removals are applied before additions, in the same order as the event. For
                // example, in single selection, clicking B while A is selected removes A from the
                // list and then adds B.
                foreach (var item in e.RemovedItems)
                {
                    selectedItems.Remove(item);
                }

                foreach (var item in e.AddedItems)
                {
                    selectedItems.Add(item);
                }
            }
            finally
            {
                _isUpdatingSource = false;
            }
        }
    }
}
