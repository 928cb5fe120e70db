/*
 * Handed to the notify callback of SelectionOperator<T>. Every property reads the operator on
 * access, so it is a live view rather than a snapshot, and the single-item properties give the
 * first item or default.
 */
using System.Collections.Generic;
using System.Linq;

namespace This.Data
{
    public class SelectionArgs<T>
    {
        private SelectionOperator<T> selectionOperator;

        internal SelectionArgs(SelectionOperator<T> selectionOperator)
        {
            this.selectionOperator = selectionOperator;
        }

        public IEnumerable<T> SelectedItems => selectionOperator.SelectedItems;

        public IEnumerable<IObjectExtension> SelectedExtendedItems => selectionOperator.SelectedExtendedItems;

        public T SelectedItem => SelectedItems.FirstOrDefault();

        public IObjectExtension SelectedExtendedItem => SelectedExtendedItems.FirstOrDefault();
    }
}
