/*
 * Builds a selection editor on the group editor with a bool value, adding single and bulk Select,
 * Deselect and SelectOnly overloads that take either T items or IObjectExtension wrappers.
 */
using System.Collections.Generic;
using System.Windows;

namespace This.Data
{
    /// <summary>
    /// Kept as a separate internal interface, so RaiseChanged can be reached through this type only
    /// inside this assembly.
    /// </summary>
    internal interface ISelectEditorInternal<T>
    {
        void RaiseChanged();
    }
    public interface ISelectEditor<T> : IPropertyValueGroupEditor<T, bool>
    {
        T SelectedItem { get; }
        IObjectExtension SelectedExtendedItem { get; }
        bool HasSelectedItems { get; }

        void DeselectAll();
        void Deselect(IEnumerable<T> items);
        void Deselect(IEnumerable<IObjectExtension> items);
        void Deselect(T item);
        void Deselect(IObjectExtension item);

        void Select(IEnumerable<T> items);
        void Select(IEnumerable<IObjectExtension> items);
        void SelectOnly(IEnumerable<T> items);
        void SelectOnly(IEnumerable<IObjectExtension> items);
        void Select(T item);
        void Select(IObjectExtension item);
        void SelectOnly(T item);
        void SelectOnly(IObjectExtension item);
    }
}
