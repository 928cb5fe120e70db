/*
 * Exposes the selection held by a SelectionOperator as a group editor of boolean values. Reads and
 * writes go to each extension's selector operator rather than to a property descriptor, which is
 * why GetDescriptor yields null. The single-item and list overloads of Select, Deselect and
 * SelectOnly all end in SetValue with true or false. The operator calls RaiseChanged after a
 * notifying change so that listeners refresh SelectedItem, SelectedExtendedItem and
 * HasSelectedItems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using This.Internal;

namespace This.Data
{
    class SelectablePropertyValueGroupEditor<T> : PropertyValueGroupEditor<T, bool>, ISelectEditor<T>, ISelectEditorInternal<T>
    {
        private SelectionOperator<T> sectionOperator;

        public event PropertyChangedEventHandler PropertyChanged;

        public SelectablePropertyValueGroupEditor(SelectionOperator<T> sectionOperator, ObjectExtensionCollection collection)
            : base(collection)
        {
            this.sectionOperator = sectionOperator;
        }

        /// <summary>
        /// Takes the first item of the operator's HashSet, whose enumeration order is unspecified,
        /// so with several items selected this need not be the earliest selected; it is default
        /// when nothing is selected.
        /// </summary>
        public T SelectedItem => Items.FirstOrDefault();

        public IObjectExtension SelectedExtendedItem => ExtendedItems.FirstOrDefault();

        public bool HasSelectedItems => Items.Any();

        /// <summary>
        /// Items and ExtendedItems are live views of the operator's selection, not of the whole
        /// collection.
        /// </summary>
        public override IEnumerable<T> Items => sectionOperator.SelectedItems;

        public override IEnumerable<IObjectExtension> ExtendedItems => sectionOperator.SelectedExtendedItems;

        public void DeselectAll()
        {
            // When nothing is selected, SetValue is not called at all.
            if (ExtendedItems.Any())
                SetValue(ExtendedItems, false);
        }

        public void Deselect(IEnumerable<T> items)
        {
            SetValue(items, false);
        }

        public void Deselect(IEnumerable<IObjectExtension> items)
        {
            SetValue(items, false);
        }

        public void Deselect(T item)
        {
            item.ThrowArgumentNullException();
            Deselect(item.AsEnumerable());
        }

        public void Deselect(IObjectExtension item)
        {
            item.ThrowArgumentNullException();
            Deselect(item.AsEnumerable());
        }

        public void Select(IEnumerable<T> items)
        {
            items.ThrowArgumentNullException();
            SetValue(items, true);
        }

        public void Select(IEnumerable<IObjectExtension> items)
        {
            items.ThrowArgumentNullException();
            SetValue(items, true);
        }

        public void Select(T item)
        {
            item.ThrowArgumentNullException();
            Select(item.AsEnumerable());
        }

        public void Select(IObjectExtension item)
        {
            item.ThrowArgumentNullException();
            Select(item.AsEnumerable());
        }

        public void SelectOnly(T item)
        {
            item.ThrowArgumentNullException();
            SelectOnly(item.AsEnumerable());
        }

        public void SelectOnly(IObjectExtension item)
        {
            item.ThrowArgumentNullException();
            SelectOnly(item.AsEnumerable());
        }

        public void SelectOnly(IEnumerable<T> items)
        {
            items.ThrowArgumentNullException();
            // Snapshots the current selection minus the requested items, deselects those, then
            // selects the requested ones; e.g. with {A, B} selected, SelectOnly([B, C]) deselects
            // A and selects B and C. Building the list first keeps the operator's set from
            // changing while it is being enumerated.
            List<T> unselectItems = Items.ToList().Where(i => !items.Contains(i)).ToList();
            SetValue(unselectItems, false);
            SetValue(items, true);
        }

        public void SelectOnly(IEnumerable<IObjectExtension> items)
        {
            items.ThrowArgumentNullException();
            List<IObjectExtension> unselectItems = ExtendedItems.ToList().Where(i => !items.Contains(i)).ToList();
            SetValue(unselectItems, false);
            SetValue(items, true);
        }

        protected override void OnSetValue(IObjectExtension extension, bool value)
        {
            // Only extensions implementing IObjectExtensionInternal can reach a selector operator;
            // any other extension throws.
            if (!(extension is IObjectExtensionInternal ext))
                throw new IndexOutOfRangeException();

            var op = ext.GetSelectorOperator();
            // Passing true for delegation keeps the extension's selectable boolean property, if it
            // has one, in step with the operator.
            op?.SetState(extension, value, true);
        }

        protected override bool OnGetValue(IObjectExtension extension)
        {
            if (!(extension is IObjectExtensionInternal ext))
                throw new IndexOutOfRangeException();

            var op = ext.GetSelectorOperator();
            // Without an operator the item reads as not selected.
            if (op is null) return false;

            return op.GetState(extension);
        }

        protected override void OnSetValue(IEnumerable<IObjectExtension> items, bool value)
        {
            if (items is null || !items.Any())
                return;

            // The first item's operator handles the whole list, so all items are expected to share
            // one operator.
            if (!(items.FirstOrDefault() is IObjectExtensionInternal extension))
                throw new IndexOutOfRangeException();

            var op = extension.GetSelectorOperator();
            if (op is null) return;

            // One batch call: the list goes in either as selections or as deselections, with
            // notification, item-list events and descriptor sync all enabled, so listeners hear
            // once per batch rather than once per item.
            op.SetState(
                value ? items.ToList() : null,
                value ? null : items.ToList(), true, true, true);
        }

        protected override ExtensiblePropertyDescriptor GetDescriptor(IObjectExtension extension)
        {
            return null;
        }

        void ISelectEditorInternal<T>.RaiseChanged()
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedItem)));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedExtendedItem)));
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSelectedItems)));
        }
    }
}
