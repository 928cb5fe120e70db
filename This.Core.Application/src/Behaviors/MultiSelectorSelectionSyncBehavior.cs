/*
 * Keeps a bound IList and a MultiSelector's selection in step in both directions. A list is copied
 * into the control's selection either in OnAttached, when the list was set before attachment, or
 * in SelectedItemsChanged, when it is set afterwards. Each path then hooks SelectionChanged, plus
 * CollectionChanged if the list raises change notifications. After that, list edits reach the
 * control through SourceCollectionChanged, and user selection changes reach the list through
 * ListBoxSelectionChanged. The two flags stop each write from coming back as an event, and
 * OnDetaching unhooks both handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;

namespace This.Behaviors
{
    /// <summary>
    /// Same sync as the ListBox behavior for DataGrid and other MultiSelector controls, without a
    /// constructor-supplied target.
    /// </summary>
    public class MultiSelectorSelectionSyncBehavior : Behavior<MultiSelector>
    {
        /// <summary>
        /// The default is null, so nothing is synchronised until a list is bound, and the callback
        /// runs on every later reassignment.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems",
                                                                                                      typeof(IList),
                                                                                                      typeof(MultiSelectorSelectionSyncBehavior),
                                                                                                      new UIPropertyMetadata(null, SelectedItemsChanged));

        public IList SelectedItems
        {
            get { return (IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            if (SelectedItems != null)
            {
                // This copy runs without _isUpdatingTarget set, but SelectionChanged is hooked
                // only after it, so the copied items are not added back into the list.
                AssociatedObject.SelectedItems.Clear();
                foreach (object item in SelectedItems)
                {
                    AssociatedObject.SelectedItems.Add(item);
                }

                AssociatedObject.SelectionChanged += ListBoxSelectionChanged;
                var sourceCollection = SelectedItems as INotifyCollectionChanged;
                if (sourceCollection != null)
                    sourceCollection.CollectionChanged += this.SourceCollectionChanged;
            }
        }

        protected override void OnDetaching()
        {
            var sourceCollection = SelectedItems as INotifyCollectionChanged;
            if (sourceCollection != null)
                sourceCollection.CollectionChanged -= this.SourceCollectionChanged;

            if (AssociatedObject != null)
                AssociatedObject.SelectionChanged -= ListBoxSelectionChanged;

            base.OnDetaching();
        }

        /// <summary>
        /// _isUpdatingTarget is true while the behavior writes the control's selection, so
        /// ListBoxSelectionChanged skips those events; _isUpdatingSource is true while it writes
        /// the list, so SourceCollectionChanged skips those.
        /// </summary>
        private bool _isUpdatingTarget;
        private bool _isUpdatingSource;

        private static void SelectedItemsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var behavior = o as MultiSelectorSelectionSyncBehavior;
            // A list set before attachment is ignored here; OnAttached hooks its handlers.
            if (behavior == null || behavior.AssociatedObject == null)
                return;

            var oldSourceCollection = e.OldValue as INotifyCollectionChanged;
            var newSourceCollection = e.NewValue as INotifyCollectionChanged;

            // SelectionChanged is tied to any non-null list, so a plain IList without
            // notifications still receives user selections but cannot push its own edits to the
            // control.
            if (e.OldValue != null)
            {
                behavior.AssociatedObject.SelectionChanged -= behavior.ListBoxSelectionChanged;
            }

            // Hooked before the initial copy; the clear and copy below run inside the guard.
            if (e.NewValue != null)
            {
                behavior.AssociatedObject.SelectionChanged += behavior.ListBoxSelectionChanged;
            }

            if (oldSourceCollection != null)
            {
                oldSourceCollection.CollectionChanged -= behavior.SourceCollectionChanged;
            }

            if (newSourceCollection != null)
            {
                behavior._isUpdatingTarget = true;
                behavior.AssociatedObject.SelectedItems.Clear();
                foreach (var item in (IEnumerable)newSourceCollection)
                    behavior.AssociatedObject.SelectedItems.Add(item);
                behavior._isUpdatingTarget = false;

                newSourceCollection.CollectionChanged += behavior.SourceCollectionChanged;
            }
        }

        /// <summary>
        /// A Replace of a with b arrives with OldItems [a] and NewItems [b], so a is deselected and
        /// b is selected. A Move lists the same item in both, so it is deselected and then selected
        /// again.
        /// </summary>
        private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_isUpdatingSource)
                return;

            try
            {
                _isUpdatingTarget = true;

                // Reset has no OldItems, so the selection is emptied explicitly before applying
                // any items.
                if (e.Action == NotifyCollectionChangedAction.Reset)
                    AssociatedObject.SelectedItems.Clear();

                if (e.OldItems != null)
                {
                    foreach (var item in e.OldItems)
                        AssociatedObject.SelectedItems.Remove(item);
                }

                if (e.NewItems != null)
                {
                    foreach (var item in e.NewItems)
                        AssociatedObject.SelectedItems.Add(item);
                }
            }
            finally
            {
                _isUpdatingTarget = false;
            }
        }

        /// <summary>
        /// The list is edited in place through IList.Remove and Add rather than replaced. For
        /// example, clicking c while a is selected reports RemovedItems [a] and AddedItems [c], so
        /// the list drops a and then gains c.
        /// </summary>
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
