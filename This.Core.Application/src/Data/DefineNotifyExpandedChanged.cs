/*
 * Fluent setup for the expansion behaviour of a collection. Each method sets one option on the
 * shared ExpandableOperator<T> and returns this, and Editor builds an editor over that operator
 * and the collection. The options take effect when the operator initializes or changes items.
 */
using System;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// 可定义的展开更改通知
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class DefineNotifyExpandedChanged<T> : IDefineNotifyExpandedChanged<T>
    {
        private ExpandableOperator<T> expandableOperator;
        private ObjectExtensionCollection collection;

        /// <summary>
        /// 可定义的展开更改通知
        /// </summary>
        /// <param name="expandableOperator"></param>
        /// <param name="collection"></param>
        public DefineNotifyExpandedChanged(ExpandableOperator<T> expandableOperator, ObjectExtensionCollection collection)
        {
            this.expandableOperator = expandableOperator;
            this.collection = collection;
        }

        /// <summary>
        /// 自动展开第一个项
        /// </summary>
        /// <returns></returns>
        public IDefineNotifyExpandedChanged<T> AutoExpandFirst()
        {
            // Read by ExpandableOperator.InitExpanded: while nothing is expanded yet, the next
            // item initialized gets expanded.
            expandableOperator.AutoExpandFirstItem = true;
            return this;
        }

        /// <summary>
        /// 自动展开符合条件的项
        /// </summary>
        /// <returns></returns>
        public IDefineNotifyExpandedChanged<T> AutoExpand(Func<T, bool> predicate)
        {
            Guard.ThrowArgumentNullException(predicate);

            // Replaces any earlier predicate. InitExpanded expands each item whose source item
            // satisfies it.
            expandableOperator.ExpandPredicate = predicate;
            return this;
        }

        /// <summary>
        /// 创建映射器
        /// </summary>
        /// <returns></returns>
        public IExpandEditor<T> Editor()
        {
            return new ExpandablePropertyValueGroupEditor<T>(expandableOperator, collection);
        }

        /// <summary>
        /// 启用树结构
        /// </summary>
        /// <returns></returns>
        public IDefineNotifyExpandedChanged<T> WithTree()
        {
            // With this set, expanding or collapsing an item adds or removes its descendants in
            // the operator's TreeNodes list.
            expandableOperator.GenerateTreeNodes = true;
            return this;
        }
    }
}
