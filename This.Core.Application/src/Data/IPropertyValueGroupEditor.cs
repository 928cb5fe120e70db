/*
 * Gets and sets one value of type P on items, each addressed either as a T or as an
 * IObjectExtension, singly or in sequences; SetValue(P) names no target items.
 */
using System.Collections.Generic;

namespace This.Data
{
    public interface IPropertyValueGroupEditor<T, P>
    {
        P GetValue(T item);
        P GetValue(IObjectExtension item);

        void SetValue(T item, P value);
        void SetValue(IObjectExtension item, P value);

        void SetValue(IEnumerable<T> items, P value);
        void SetValue(IEnumerable<IObjectExtension> items, P value);

        void SetValue(P value);

        IEnumerable<T> Items { get; }
        IEnumerable<IObjectExtension> ExtendedItems { get; }
        ObjectExtensionCollection Collection { get; }
    }
}
