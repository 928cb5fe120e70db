/*
 * Fluent setup for the selection behaviour of a collection. Each method writes AutoSelectFirstItem
 * and/or SelectPredicate on the shared SelectionOperator<T> and returns this, and Editor asks that
 * operator to create the editor for the collection.
 */
using System;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// 可定义的选择更改通知
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class DefineNotifySelectionChanged<T> : IDefineNotifySelectionChanged<T>
    {
        private SelectionOperator<T> selectionOperator;
        private ObjectExtensionCollection collection;

        /// <summary>
        /// 可定义的选择更改通知
        /// </summary>
        /// <param name="notify"></param>
        /// <param name="collection"></param>
        public DefineNotifySelectionChanged(SelectionOperator<T> notify, ObjectExtensionCollection collection)
        {
            selectionOperator = notify;
            this.collection = collection;
        }

        /// <summary>
        /// 自动选择第一个项
        /// </summary>
        /// <returns></returns>
        public IDefineNotifySelectionChanged<T> AutoSelectFirst()
        {
            // Sets only the flag; any predicate set earlier stays in place.
            selectionOperator.AutoSelectFirstItem = true;
            return this;
        }

        /// <summary>
        /// 自动选择第一个项
        /// </summary>
        /// <returns></returns>
        public IDefineNotifySelectionChanged<T> AutoSelectFirst(Func<T, bool> predicate)
        {
            Guard.ThrowArgumentNullException(predicate);

            // Sets both the predicate and the flag; a later predicate call replaces this
            // predicate.
            selectionOperator.SelectPredicate = predicate;
            selectionOperator.AutoSelectFirstItem = true;
            return this;
        }

        /// <summary>
        /// 自动选择第一个项
        /// </summary>
        /// <returns></returns>
        public IDefineNotifySelectionChanged<T> AutoSelectFirst<ItemType>()
        {
            // Matches non-null items whose runtime type is ItemType or derives from or implements
            // it; null items never match.
            selectionOperator.SelectPredicate = i => i != null && typeof(ItemType).IsAssignableFrom(i.GetType());
            selectionOperator.AutoSelectFirstItem = true;
            return this;
        }

        /// <summary>
        /// 自动选择符合条件的项
        /// </summary>
        /// <returns></returns>
        public IDefineNotifySelectionChanged<T> AutoSelect(Func<T, bool> predicate)
        {
            Guard.ThrowArgumentNullException(predicate);

            // Sets only the predicate. AutoSelectFirstItem keeps its current value, so an
            // AutoSelectFirst call made before or after still turns it on.
            selectionOperator.SelectPredicate = predicate;
            return this;
        }

        /// <summary>
        /// 创建映射器
        /// </summary>
        /// <returns></returns>
        public ISelectEditor<T> Editor()
        {
            return selectionOperator.CreateEditor(collection);
        }
    }
}
