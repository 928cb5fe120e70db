/*
 * Internal operations on an extension object: its selection and expand operators, root collection,
 * and children upkeep. The hierarchical drop handler treats a null expandable operator as an item
 * that cannot expand.
 */
namespace This.Data
{
    /// <summary>
    /// Provides internal definitions for the object extension.
    /// </summary>
    internal interface IObjectExtensionInternal
    {
        SelectionOperator GetSelectorOperator();

        ExpandableOperator GetExpandableOperator();

        ObjectExtensionCollection GetRootCollection();

        void UpdateHasChildren(bool hasChildren);

        void ForceChildren();

        void RefreshChildrenCollection();

        IObjectExtensionDescriptorInternal GetDescriptorInternal();
    }
}
