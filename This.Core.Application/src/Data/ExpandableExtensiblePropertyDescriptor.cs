/*
 * Boolean extension property that stores whether an item is expanded and keeps that value in step
 * with the ExpandableOperator held by the item's root ObjectExtensionCollection. Writing the value
 * updates the operator, and the operator writes back through
 * IExpandableExtensiblePropertyDescriptor, so both sides agree whichever one changes first.
 */
using System;

namespace This.Data
{
    /// <summary>
    /// 邦定到集合控件时需要展开的扩展属性
    /// <para>属性只有在使用集合控件时无需要展开时才有用</para>
    /// </summary>
    /// <typeparam name="T"> 属性要扩展的目标类型 </typeparam>
    internal class ExpandableExtensiblePropertyDescriptor<T> : GetSetExtensiblePropertyDescriptor<T, bool>, IExpandableExtensiblePropertyDescriptor
    {
        /// <summary>
        /// 可展开的扩展属性描述
        /// </summary>
        /// <param name="name">属性名称</param>
        /// <param name="defaultValue">属性默认值</param>
        public ExpandableExtensiblePropertyDescriptor(string name, bool defaultValue) : base(name, defaultValue)
        {
        }

        /// <summary>
        /// 可展开的扩展属性描述
        /// </summary>
        /// <param name="name">属性名称</param>
        /// <param name="defaultValueGetter">取值事件</param>
        public ExpandableExtensiblePropertyDescriptor(string name, Func<T, bool> defaultValueGetter) : base(name, defaultValueGetter)
        {
        }

        protected override void SetValue(ObjectExtension<T> extension, bool value)
        {
            // The value is stored first, then pushed to the operator. The operator's two-argument
            // SetState passes delegateToDescriptor false, so it does not call SetExpanded again
            // and no loop forms.
            base.SetValue(extension, value);

            // Items without a collection, or whose root collection has no operator, only store the
            // value.
            var ooperator = GetOperator(extension.Collection);
            if (ooperator != null)
                ooperator.SetState(extension, value);
        }

        #region IExpandableExtensiblePropertyDescriptor
        bool IExpandableExtensiblePropertyDescriptor.IsExpanded(object extension)
        {
            return (bool)GetValue(extension);
        }
        void IExpandableExtensiblePropertyDescriptor.SetExpanded(object extension, bool value)
        {
            SetValue(extension, value);
        }
        void IExpandableExtensiblePropertyDescriptor.InitExpanded(object extension)
        {
            ObjectExtension<T> obj = (ObjectExtension<T>)extension;

            var expandableOperator = GetOperator(obj.Collection);
            if (expandableOperator == null)
                return;

            // A true value is registered with the operator directly. A false value is turned to
            // true when the operator auto-expands the first item and nothing is expanded yet; that
            // goes through SetValue, which also registers it.
            bool value = (bool)GetValue(obj);
            if (value)
                expandableOperator.SetState(obj, value);
            else if (!value && expandableOperator.AutoExpandFirstItem && !expandableOperator.HasExpandedItems)
                SetValue(obj, true);
        }
        #endregion
        #region private
        private ExpandableOperator GetOperator(ObjectExtensionCollection collection)
        {
            if (collection == null)
                return null;

            var rootCollection = GetRootCollection(collection);
            if (rootCollection == null)
                return null;

            return rootCollection.ExpandableOperator;
        }
        /// <summary>
        /// Follows ParentCollection up to the top, so nested collections share the root's operator.
        /// The recursion depth equals the nesting depth.
        /// </summary>
        private ObjectExtensionCollection GetRootCollection(ObjectExtensionCollection collection)
        {
            if (collection == null)
                return null;

            if (collection.ParentCollection == null)
                return collection;

            return GetRootCollection(collection.ParentCollection);
        }
        #endregion
    }
}
