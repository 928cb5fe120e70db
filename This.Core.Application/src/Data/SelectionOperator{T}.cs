/*
 * Keeps the selected extensions of one item type in a HashSet. SelectItem and DeselectItem change
 * the set, then optionally fire the notify callback, the per-item events and RaiseChanged on each
 * editor made by CreateEditor, and can copy the state into the item's selectable property
 * descriptor. The batch SetState turns off per-item notification and signals once at the end if
 * anything changed. InitSelected applies the auto-select and predicate rules as items are
 * introduced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace This.Data
{
    class SelectionOperator<T> : SelectionOperator
    {
        private HashSet<IObjectExtension> selectedObjects;
        private Action<SelectionArgs<T>> notify;
        /// <summary>
        /// One args object is reused for every notification; it reads this operator live.
        /// </summary>
        private SelectionArgs<T> selectionArgs;
        /// <summary>
        /// Editors handed out by CreateEditor, each told to refresh after a notifying change.
        /// </summary>
        private List<ISelectEditorInternal<T>> editors;

        public Func<T, bool> SelectPredicate { get; set; }

        public SelectionOperator(Action<SelectionArgs<T>> notify)
        {
            this.editors = new List<ISelectEditorInternal<T>>();
            this.selectedObjects = new HashSet<IObjectExtension>();
            this.selectionArgs = new SelectionArgs<T>(this);
            this.notify = notify;
        }

        public IEnumerable<T> SelectedItems => this.selectedObjects.Select(i => (T)i.GetSourceItem());

        public override IEnumerable<IObjectExtension> SelectedExtendedItems => this.selectedObjects;

        public override bool HasSelectedItems => this.selectedObjects.Count > 0;

        internal ISelectEditor<T> CreateEditor(ObjectExtensionCollection collection)
        {
            var editor = new SelectablePropertyValueGroupEditor<T>(this, collection);
            this.editors.Add(editor);
            return editor;
        }

        public override void InitSelected(IObjectExtension item)
        {
            if (item is null)
                return;

            // First rule: with auto-select on and nothing selected, this item is taken if it
            // passes SelectPredicate or if there is no predicate.
            if (!HasSelectedItems && AutoSelectFirstItem)
                if (this.SelectPredicate != null)
                {
                    if (this.SelectPredicate((T)item.GetSourceItem())) SelectItem(item, true, true, true);
                }
                else SelectItem(item, true, true, true);

            // Second rule: with auto-select off, every item passing the predicate is selected;
            // with it on, only while the selection is still empty. E.g. auto-select on and no
            // predicate: the first initialised item is selected and later ones are not.
            if ((!HasSelectedItems && AutoSelectFirstItem || !AutoSelectFirstItem) &&
                SelectPredicate != null && SelectPredicate((T)item.GetSourceItem()))
                SelectItem(item, true, true, true);
        }

        public override bool GetState(IObjectExtension item)
        {
            if (item is null) return false;
            return this.selectedObjects.Contains(item);
        }

        public override void SetState(IObjectExtension item, bool state)
        {
            if (item is null) return;
            // This overload never delegates to the descriptor, so the descriptor can push its own
            // value here without being called back.
            SetState(item, state, false);
        }

        public override void SetState(IObjectExtension item, bool state, bool delegateToDescriptor)
        {
            if (item is null) return;
            if (state)
                SelectItem(item, true, true, delegateToDescriptor);
            else
                DeselectItem(item, true, true, delegateToDescriptor);
        }

        public override void SetState(IEnumerable<IObjectExtension> selectItems, IEnumerable<IObjectExtension> deselectItems, bool raisenotify, bool raiseselected, bool delegateToDescriptor)
        {
            var result = false;
            if (selectItems != null)
            {
                foreach (var item in selectItems)
                {
                    // Per-item notification is off here; result records whether any item actually
                    // changed.
                    if (SelectItem(item, false, false, delegateToDescriptor)) result = true;
                }
                // The list event fires with the full input list even when none of its items
                // changed.
                if (raiseselected) RaiseSelected(selectItems);
            }
            if (deselectItems != null)
            {
                foreach (var item in deselectItems)
                {
                    if (DeselectItem(item, false, false, delegateToDescriptor)) result = true;
                }
                if (raiseselected) RaiseDeselected(deselectItems);
            }
            // Notify and editor refresh run once, and only if at least one item changed.
            if (raisenotify & result && notify != null)
                notify(selectionArgs);
            if (raisenotify & result)
                editors.ForEach(e => e.RaiseChanged());
        }

        public override void SetState(IEnumerable<IObjectExtension> selectItems, IEnumerable<IObjectExtension> deselectItems)
        {
            SetState(selectItems, deselectItems, true, false, true);
        }

        bool SelectItem(IObjectExtension item, bool raisenotify, bool raiseselected, bool delegateToDescriptor)
        {
            var result = false;
            // An item that is already selected changes nothing and raises nothing, and the method
            // returns false.
            if (!this.selectedObjects.Contains(item))
            {
                result = true;
                this.selectedObjects.Add(item);
                if (raisenotify && notify != null)
                    notify(selectionArgs);
                if (raiseselected) RaiseSelected(item);
                if (raisenotify)
                    editors.ForEach(e => e.RaiseChanged());
            }
            // Descriptor sync runs even when the item was already in the set, but writes only when
            // the property disagrees. SetSelected comes back through the two-argument SetState,
            // which finds the item already selected and stops.
            if (delegateToDescriptor)
            {
                IObjectExtensionDescriptorInternal itemDescriptor = (IObjectExtensionDescriptorInternal)item.GetDescriptor();
                if (itemDescriptor.SelectablePropertyDescriptor != null &&
                    !itemDescriptor.SelectablePropertyDescriptor.IsSelected(item))
                    itemDescriptor.SelectablePropertyDescriptor.SetSelected(item, true);
            }
            return result;
        }

        bool DeselectItem(IObjectExtension item, bool raisenotify, bool raiseselected, bool delegateToDescriptor)
        {
            var result = false;
            if (this.selectedObjects.Contains(item))
            {
                result = true;
                this.selectedObjects.Remove(item);
                if (raisenotify && notify != null)
                    notify(selectionArgs);
                if (raiseselected) RaiseDeselected(item);
                if (raisenotify)
                    editors.ForEach(e => e.RaiseChanged());
            }

            // Mirrors SelectItem: the descriptor is set to false only if it still reads true.
            if (delegateToDescriptor)
            {
                IObjectExtensionDescriptorInternal itemDescriptor = (IObjectExtensionDescriptorInternal)item.GetDescriptor();
                if (itemDescriptor.SelectablePropertyDescriptor != null &&
                    itemDescriptor.SelectablePropertyDescriptor.IsSelected(item))
                    itemDescriptor.SelectablePropertyDescriptor.SetSelected(item, false);
            }
            return result;
        }
    }
}
