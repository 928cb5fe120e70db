/*
 * Keeps a WPF selector's selection in step, both ways, with the SelectionOperator of an
 * ObjectExtensionCollection. Source accepts the collection itself, a ListCollectionView over one,
 * or a TreeNodeCollection that exposes one. Setting it swaps the operator event subscriptions and
 * copies the operator's current selection into the control. Operator events add or remove items in
 * SelectedItems for multi-select ListBox or MultiSelector controls, or set SelectedItem on other
 * selectors. The control's SelectionChanged is pushed back through Operator.SetState. The
 * lockEvent flag mutes that push-back only while OnOperatorItemsSelected applies a batch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using This.Data;
using Microsoft.Xaml.Behaviors;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
 
namespace This.Behaviors
{
    internal class SelectionOperatorBehavior : Behavior<FrameworkElement>
    {
        public SelectionOperatorBehavior()
        {
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            // RefreshTarget returns early while AssociatedObject is null, so a collection assigned
            // before attaching is copied into the control here.
            RefreshTarget();

            if (AssociatedObject is Selector selector)
                selector.SelectionChanged += OnControlSelectionChanged;
        }

        protected override void OnDetaching()
        {
            Terminate();
            base.OnDetaching();
        }

        /// <summary>
        /// Null when there is no collection or the collection has no operator; every user of
        /// Operator checks for that.
        /// </summary>
        public SelectionOperator Operator
        {
            get
            {
                if (Collection == null || Collection.SelectionOperator == null)
                    return null;

                return Collection.SelectionOperator;
            }
        }

        #region Source

        public static readonly DependencyProperty SourceProperty =
                DependencyProperty.Register("Source",
                        typeof(object),
                        typeof(SelectionOperatorBehavior),
                        new UIPropertyMetadata(null, OnSourceChanged));

        public object Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        protected virtual void OnSourceChanged(object newValue, object oldValue)
        {
            // Source types are matched in order. Any other non-null value throws
            // NotSupportedException, except in design mode, where Collection is left unchanged.
            if (newValue == null)
            {
                Collection = null;
            }
            else if (newValue is ObjectExtensionCollection c)
            {
                Collection = c;
            }
            else if (newValue is ListCollectionView l)
            {
                // A ListCollectionView is only accepted when its SourceCollection is an
                // ObjectExtensionCollection.
                var source = l.SourceCollection as ObjectExtensionCollection;
                if (source == null)
                    throw new NotSupportedException("ListCollectionView needs ObjectExtensionCollection as Source.");
                Collection = source;
            }
            else if (newValue is TreeNodeCollection tc)
            {
                // Collection is assigned before the null check. So when this throws, the previous
                // collection's operator has already been unhooked and Collection is null.
                Collection = tc.Collection;
                if(Collection == null)
                    throw new NotSupportedException("Missing property 'Collection' in TreeNodeCollection.");
            }
            else
            if (!DesignerProperties.GetIsInDesignMode(this))
                throw new NotSupportedException("ListCollectionView, ObjectExtensionCollection or TreeNodeCollection required.");
        }

        private static void OnSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is SelectionOperatorBehavior b)
                b.OnSourceChanged(e.NewValue, e.OldValue);
        }

        #endregion
        #region COLLECTION

        public ObjectExtensionCollection Collection
        {
            get { return collection; }
            // Every assignment, even of the same instance, goes through OnCollectionChanged, which
            // unhooks and rehooks, so handlers are never attached twice.
            private set
            {
                var oldValue = this.collection;
                this.collection = value;
                OnCollectionChanged(collection, oldValue);
            }
        }
        private ObjectExtensionCollection collection = null;

        private void OnCollectionChanged(ObjectExtensionCollection newValue, ObjectExtensionCollection oldValue)
        {
            // Runs before the subscriptions change, but Operator already reads from the new
            // collection, so its selection is copied into the control.
            RefreshTarget();

            if (oldValue != null && oldValue.SelectionOperator != null)
            {
                oldValue.SelectionOperator.Selected -= OnOperatorSelected;
                oldValue.SelectionOperator.Deselected -= OnOperatorDeselected;
                oldValue.SelectionOperator.ItemsSelected -= OnOperatorItemsSelected;
                oldValue.SelectionOperator.ItemsDeselected -= OnOperatorItemsDeselected;
            }
            if (newValue != null && newValue.SelectionOperator != null)
            {
                newValue.SelectionOperator.Selected += OnOperatorSelected;
                newValue.SelectionOperator.Deselected += OnOperatorDeselected;
                newValue.SelectionOperator.ItemsSelected += OnOperatorItemsSelected;
                newValue.SelectionOperator.ItemsDeselected += OnOperatorItemsDeselected;
            }
        }

        #endregion

        private void RefreshTarget()
        {
            // ListBox is tested first because it is a Selector but not a MultiSelector. WPF only
            // lets its SelectedItems be changed when SelectionMode is Multiple or Extended.
            if (Operator == null || AssociatedObject == null) return;
            if (AssociatedObject is ListBox listBox && listBox.SelectionMode != System.Windows.Controls.SelectionMode.Single)
            {
                listBox.SelectedItems.Clear();
                foreach (var ex in Operator.SelectedExtendedItems)
                    listBox.SelectedItems.Add(ex);
            }
            else if (AssociatedObject is MultiSelector multiSelector && !InSingleMode(multiSelector))
            {
                multiSelector.SelectedItems.Clear();
                foreach (var ex in Operator.SelectedExtendedItems)
                    multiSelector.SelectedItems.Add(ex);
            }
            else if (AssociatedObject is Selector selector)
            {
                // Single selection: each assignment replaces the last, so the operator's last
                // selected item wins. With none selected, the control keeps its current selection.
                foreach (var ex in Operator.SelectedExtendedItems)
                    selector.SelectedItem = ex;
            }
        }

        private void Terminate()
        {
            if (AssociatedObject is Selector selector)
                selector.SelectionChanged -= OnControlSelectionChanged;
            // Only the operator subscriptions are removed; Collection stays set.
            if (Operator != null)
            {
                Operator.Deselected -= OnOperatorDeselected;
                Operator.Selected -= OnOperatorSelected;
                Operator.ItemsSelected -= OnOperatorItemsSelected;
                Operator.ItemsDeselected -= OnOperatorItemsDeselected;
            }
        }

        private void OnOperatorSelected(object sender, object item)
        {
            // Null items are ignored. For single selectors, keyboard focus moves to the item's
            // container when focus is already inside the control. It does not move when the
            // container is not generated.
            if (item == null) return;
            if (AssociatedObject is ListBox listBox && listBox.SelectionMode != System.Windows.Controls.SelectionMode.Single)
            {
                listBox.SelectedItems.Add(item);
            }
            else if (AssociatedObject is MultiSelector multiSelector && !InSingleMode(multiSelector))
            {
                multiSelector.SelectedItems.Add(item);
            }
            else if (AssociatedObject is Selector selector)
            {
                selector.SelectedItem = item;
                if (selector.IsKeyboardFocusWithin)
                {
                    if (selector.ItemContainerGenerator.ContainerFromItem(item) is UIElement c)
                        c.Focus();
                }
            }
        }

        private void OnOperatorItemsSelected(object sender, IEnumerable<object> items)
        {
            if (items == null) return;
            // While set, SelectionChanged events raised by these additions are not echoed back to
            // the operator. The finally block clears it even if adding throws.
            lockEvent = true;
            try
            {
                if (AssociatedObject is ListBox listBox && listBox.SelectionMode != System.Windows.Controls.SelectionMode.Single)
                {
                    // When the count equals the list's item count, one SelectAll replaces per-item
                    // adds. For example, 50 items in the batch and 50 in the list gives SelectAll.
                    if (items.Count() == listBox.Items.Count)
                        listBox.SelectAll();
                    else
                    {
                        // BeginInit and EndInit bracket the adds.
                        listBox.BeginInit();
                        foreach (var item in items)
                            listBox.SelectedItems.Add(item);
                        listBox.EndInit();
                    }
                }
                else if (AssociatedObject is MultiSelector multiSelector && !InSingleMode(multiSelector))
                {
                    multiSelector.BeginInit();
                    foreach (var item in items)
                        multiSelector.SelectedItems.Add(item);
                    multiSelector.EndInit();
                }
                else if (AssociatedObject is Selector selector)
                {
                    // Single selectors take only the first item. An empty batch gives null, which
                    // clears the selection.
                    var item = items.FirstOrDefault();
                    selector.SelectedItem = item;
                    if (selector.IsKeyboardFocusWithin)
                    {
                        if (selector.ItemContainerGenerator.ContainerFromItem(item) is UIElement c)
                            c.Focus();
                    }
                }
            }
            finally
            {
                lockEvent = false;
            }
        }

        private void OnOperatorDeselected(object sender, object item)
        {
            // Single selectors clear their selection whichever item the operator deselected.
            if (AssociatedObject is ListBox listBox && listBox.SelectionMode != System.Windows.Controls.SelectionMode.Single)
            {
                listBox.SelectedItems.Remove(item);
            }
            else if (AssociatedObject is MultiSelector multiSelector && !InSingleMode(multiSelector))
            {
                multiSelector.SelectedItems.Remove(item);
            }
            else if (AssociatedObject is Selector selector)
            {
                selector.SelectedItem = null;
            }
        }

        private void OnOperatorItemsDeselected(object sender, IEnumerable<object> items)
        {
            if (AssociatedObject is ListBox listBox && listBox.SelectionMode != System.Windows.Controls.SelectionMode.Single)
            {
                // When the count equals the list's item count, the whole selection is cleared in
                // one call instead of removing items one by one.
                if (items.Count() == listBox.Items.Count)
                    listBox.SelectedItems.Clear();
                else
                {
                    listBox.BeginInit();
                    foreach (var item in items)
                        listBox.SelectedItems.Remove(item);
                    listBox.EndInit();
                }
            }
            else if (AssociatedObject is MultiSelector multiSelector && !InSingleMode(multiSelector))
            {
                multiSelector.BeginInit();
                foreach (var item in items)
                    multiSelector.SelectedItems.Remove(item);
                multiSelector.EndInit();
            }
            else if (AssociatedObject is Selector selector)
            {
                selector.SelectedItem = null;
            }
        }

        private void OnControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while a batch from the operator is being applied, and when no operator is
            // attached.
            if (lockEvent) return;
            if (Operator == null) return;
            // Added and removed items are converted with AsEnumerable<IObjectExtension> and handed
            // to SetState together. A null list stays null.
            Operator.SetState(e.AddedItems?.AsEnumerable<IObjectExtension>(), e.RemovedItems?.AsEnumerable<IObjectExtension>());
        }

        private bool lockEvent = false;

        /// <summary>
        /// Reads MultiSelector's non-public CanSelectMultipleItems through reflection. When the
        /// property is not found, the control is treated as multi-select.
        /// </summary>
        private bool InSingleMode(MultiSelector multiSelector)
        {
            if (multiSelector == null) return false;
            var p = multiSelector.GetType().GetProperty("CanSelectMultipleItems", BindingFlags.NonPublic | BindingFlags.Instance);
            if (p == null) return false;
            var b = p.GetValue(multiSelector, null);
            // The cast assumes the property value is a bool; true means multiple selection is
            // allowed, so the result is false.
            return !(bool)b;
        }
    }
}
