/*
 * Common view of an extension wrapped around a source object: its source, descriptor, owning
 * collection, children and parent, ancestor lookups by type, property refresh and reads, and its
 * depth in the tree. The generic form adds a typed Origin.
 */
using System.Collections.Generic;

namespace This.Data
{
    /// <summary>
    /// Provides a common interface for all object extensions
    /// </summary>
    public interface IObjectExtension
    {
        object GetSourceItem();

        IEnumerable<IObjectExtension> GetChildren();

        IObjectExtensionDescriptor GetDescriptor();

        ObjectExtensionCollection GetCollection();

        IEnumerable<ObjectExtensionCollection> GetChildrenCollections();

        IObjectExtension GetParent();

        bool IsDescendant(IObjectExtension item);

        bool IsDescendant(object model);

        /// <summary>
        /// The ancestor lookups take the wanted type R; the Extension variants return the wrapper
        /// instead of the model, and W casts that wrapper.
        /// </summary>
        R GetAncestorOrSelf<R>();

        IObjectExtension GetAncestorOrSelfExtension<R>();

        W GetAncestorOrSelfExtension<R, W>();

        R GetAncestor<R>();

        IObjectExtension GetAncestorExtension<R>();

        W GetAncestorExtension<R, W>();

        void RefreshProperties();

        void RefreshProperty(string name);

        T GetPropertyValue<T>(string name);

        /// <summary>
        /// Zero marks a root item; the hierarchical drop handler then takes the list box's
        /// DataContext as the parent.
        /// </summary>
        int TreeLevel { get; }
    }

    public interface IObjectExtension<out T> : IObjectExtension
    {
        T Origin { get; }
    }
}
