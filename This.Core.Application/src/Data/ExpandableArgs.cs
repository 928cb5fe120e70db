/*
 * Event argument for expansion changes. It reads two lists owned by its creator without copying
 * them: the expanded source items and their expanded extensions. ExpandableOperator<T> builds one
 * instance over its own lists and passes that same instance to every notification, so it always
 * shows the current state.
 */
using System.Collections.Generic;
using System.Linq;

namespace This.Data
{
    /// <summary>
    /// 可展开参数
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ExpandableArgs<T>
    {
        private IList<T> expandedItems;
        private IList<IObjectExtension> expandedObjects;

        internal ExpandableArgs(IList<T> expandedItems, IList<IObjectExtension> expandedObjects)
        {
            this.expandedItems = expandedItems;
            this.expandedObjects = expandedObjects;
        }

        /// <summary>
        /// 展开的项
        /// </summary>
        public IEnumerable<T> ExpandedItems
        {
            get { return expandedItems; }
        }

        /// <summary>
        /// 展开的扩展项
        /// </summary>
        public IEnumerable<IObjectExtension> ExpandedExtendedItems
        {
            get { return expandedObjects; }
        }

        /// <summary>
        /// 第一个展开的项
        /// </summary>
        public T ExpandedItem
        {
            // Returns the item only when exactly one is expanded; with none or several it returns
            // default(T).
            get { return expandedItems.Count == 1 ? expandedItems.First() : default(T); }
        }

        /// <summary>
        /// 第一个展开的扩展项
        /// </summary>
        public IObjectExtension ExpandedExtendedItem
        {
            // Same rule for the extensions: exactly one is returned, otherwise null.
            get { return expandedObjects.Count == 1 ? expandedObjects.First() : default(IObjectExtension); }
        }
    }
}
