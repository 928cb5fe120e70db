/*
 * Defines the type-independent selection contract: a selection state per extension, single and
 * batch setters, and selected/deselected events both per item and per list. SelectionOperator<T>
 * holds the actual set of selected extensions.
 */
using System.Collections.Generic;

namespace This.Data
{
    abstract class SelectionOperator
    {
        public event SelectionEvent Selected;
        public event SelectionEvent Deselected;

        public event SelectionItemsEvent ItemsSelected;
        public event SelectionItemsEvent ItemsDeselected;

        public SelectionOperator()
        {
        }

        public abstract bool HasSelectedItems { get; }

        /// <summary>
        /// Read by InitSelected implementations to pick an item automatically while nothing is
        /// selected yet.
        /// </summary>
        public bool AutoSelectFirstItem { get; set; }

        public abstract IEnumerable<IObjectExtension> SelectedExtendedItems { get; }

        public abstract bool GetState(IObjectExtension item);

        public abstract void SetState(IObjectExtension item, bool state);
        /// <summary>
        /// delegateToDescriptor decides whether the change is also written to the item's selectable
        /// property descriptor.
        /// </summary>
        public abstract void SetState(IObjectExtension item, bool state, bool delegateToDescriptor);


        public abstract void SetState(
            IEnumerable<IObjectExtension> selectItems,
            IEnumerable<IObjectExtension> deselectItems);


        /// <summary>
        /// In SelectionOperator&lt;T&gt;, raisenotify controls the notify callback and editor
        /// refresh, and raiseselected controls the ItemsSelected and ItemsDeselected events.
        /// </summary>
        public abstract void SetState(
             IEnumerable<IObjectExtension> selectItems,
             IEnumerable<IObjectExtension> deselectItems,
             bool raisenotify,
             bool raiseselected,
             bool delegateToDescriptor);

        public abstract void InitSelected(IObjectExtension item);

        protected void RaiseSelected(object item)
        {
            // Each Raise helper fires its event only when it has subscribers.
            if (Selected != null)
                Selected(this, item);
        }

        protected void RaiseDeselected(object item)
        {
            if (Deselected != null)
                Deselected(this, item);
        }

        protected void RaiseSelected(IEnumerable<object> items)
        {
            if (ItemsSelected != null)
                ItemsSelected(this, items);
        }

        protected void RaiseDeselected(IEnumerable<object> items)
        {
            if (ItemsDeselected != null)
                ItemsDeselected(this, items);
        }
    }
}
