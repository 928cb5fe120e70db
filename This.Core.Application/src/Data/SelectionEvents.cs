/*
 * Delegates for selection events carrying either one item or a sequence.
 */
using System.Collections.Generic;

namespace This.Data
{
    public delegate void SelectionEvent(object sender, object item);
    public delegate void SelectionItemsEvent(object sender, IEnumerable<object> items);
}
