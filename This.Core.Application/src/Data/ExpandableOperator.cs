/*
 * Tracks which extension items of a collection tree are expanded. ExpandableOperator<T> keeps two
 * parallel lists, the source items and their extensions, and updates them in ExpandItem and
 * DeexpandItem. Each change calls the notify delegate with a shared ExpandableArgs, raises
 * Expanded or Deexpanded, and can push the state into the item's expandable property descriptor.
 * The base class also maintains an optional flattened tree, TreeNodes, in display order: when
 * GenerateTreeNodes is set, expanding inserts an item's descendants and collapsing removes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace This.Data
{
    /// <summary>
    /// 可展开操作器
    /// </summary>
    internal abstract class ExpandableOperator
    {
        /// <summary>
        /// 是否已经包含项
        /// </summary>
        public abstract bool HasExpandedItems { get; }

        /// <summary>
        /// 自动展开第一个项
        /// </summary>
        public bool AutoExpandFirstItem { get; set; }

        /// <summary>
        /// 展开的项
        /// </summary>
        public abstract IEnumerable ExpandedObjects { get; }

        /// <summary>
        /// 管理的树型结构
        /// </summary>
        public TreeNodeCollection TreeNodes { get; private set; }

        /// <summary>
        /// 生成管理的树型结构
        /// </summary>
        public bool GenerateTreeNodes { get; set; }

        /// <summary>
        /// 展开事件
        /// </summary>
        public event SelectionEvent Expanded;

        /// <summary>
        /// 合拢事件
        /// </summary>
        public event SelectionEvent Deexpanded;

        /// <summary>
        /// 可管理的扩展集合操作器
        /// </summary>
        /// <param name="collection"></param>
        public ExpandableOperator(ObjectExtensionCollection collection)
        {
            TreeNodes = new TreeNodeCollection(collection);
        }

        /// <summary>
        /// 获取项是否已经展开
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public abstract bool GetState(object item);

        /// <summary>
        /// 设置项的展开状态
        /// </summary>
        /// <param name="item"></param>
        /// <param name="state"></param>
        public abstract void SetState(object item, bool state);

        /// <summary>
        /// 设置项的展开状态
        /// </summary>
        /// <param name="item"></param>
        /// <param name="state"></param>
        /// <param name="delegateToDescriptor"></param>
        public abstract void SetState(object item, bool state, bool delegateToDescriptor);

        /// <summary>
        /// 设置项的展开状态
        /// </summary>
        /// <param name="expandItems"></param>
        /// <param name="deexpandItems"></param>
        public abstract void SetState(IList expandItems, IList deexpandItems);

        /// <summary>
        /// 初始化展开状态
        /// </summary>
        /// <param name="item"></param>
        public abstract void InitExpanded(IObjectExtension item);

        /// <summary>
        /// 重置
        /// </summary>
        internal virtual void Reset()
        {
        }

        /// <summary>
        /// 获取树折叠
        /// </summary>
        /// <param name="item"></param>
        internal void TreeCollapse(object item)
        {
            // Same tree step as RaiseDeexpanded, but no Deexpanded event is raised.
            if (GenerateTreeNodes)
                ClearChildren(item as IObjectExtension);
        }

        /// <summary>
        /// 获取树展开
        /// </summary>
        /// <param name="item"></param>
        internal void TreeExpand(object item)
        {
            // Same tree step as RaiseExpanded, but no Expanded event is raised.
            if (GenerateTreeNodes)
                PopulateChildren(item as IObjectExtension);
        }

        /// <summary>
        /// 项被展开引发
        /// </summary>
        /// <param name="item"></param>
        protected void RaiseExpanded(object item)
        {
            // Handlers run before the tree is updated, so they still see TreeNodes without the new
            // children.
            if (Expanded != null)
                Expanded(this, item);

            if (GenerateTreeNodes)
                PopulateChildren(item as IObjectExtension);
        }

        /// <summary>
        /// 项被折叠引发
        /// </summary>
        /// <param name="item"></param>
        protected void RaiseDeexpanded(object item)
        {
            if (Deexpanded != null)
                Deexpanded(this, item);

            if (GenerateTreeNodes)
                ClearChildren(item as IObjectExtension);
        }

        /// <summary>
        /// 填充子节点
        /// </summary>
        /// <param name="extension"></param>
        private void PopulateChildren(IObjectExtension extension)
        {
            if (extension == null)
                return;
            // Children are copied to a list first, and all direct children are inserted before any
            // grandchild, with levelIndex false. With no deeper nodes between them yet, each child
            // lands right after the parent at its collection index. The recursion then fills in
            // each child's own children, and TreeNodeAdded skips those whose parent is not
            // expanded.
            var children = extension.GetChildren().ToList();
            foreach (var item in children)
            {
                var c = item.GetCollection();
                TreeNodeAdded(c?.Parent, item, c, false);
            }
            foreach (var item in children)
                PopulateChildren(item);
        }

        /// <summary>
        /// 清除子节点
        /// </summary>
        /// <param name="extension"></param>
        private void ClearChildren(IObjectExtension extension)
        {
            if (extension == null)
                return;
            // Removes every descendant depth-first, whether or not the descendant is itself
            // expanded. Nodes that are already absent are ignored by TreeNodeRemoved.
            var children = extension.GetChildren().ToList();
            foreach (var item in children)
            {
                var c = item.GetCollection();
                TreeNodeRemoved(c?.Parent, item, c);
                ClearChildren(item);
            }
        }

        /// <summary>
        /// 树添加节点
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="item"></param>
        /// <param name="collection"></param>
        internal void TreeNodeAdded(IObjectExtension parent, IObjectExtension item, ObjectExtensionCollection collection)
        {
            // The public entry uses levelIndex true, which counts the shown descendants of earlier
            // siblings when placing the item.
            TreeNodeAdded(parent, item, collection, true);
        }

        /// <summary>
        /// 树添加节点
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="item"></param>
        /// <param name="collection"></param>
        /// <param name="levelIndex"></param>
        internal void TreeNodeAdded(IObjectExtension parent, IObjectExtension item, ObjectExtensionCollection collection, bool levelIndex)
        {
            // Nothing is inserted when the tree is off, when item or collection is null, when the
            // item is already a node, when the parent is collapsed, or when the parent is not
            // itself in TreeNodes.
            if (!GenerateTreeNodes)
                return;
            if (item == null || collection == null)
                return;

            if (TreeNodes.Contains(item))
                return;

            if (parent != null && !GetState(parent))
                return;

            // Root items, which have a null parent, count from position 0. Children count from the
            // position just after their parent; the increment happens below at parentIndex++.
            int parentIndex = parent != null ? TreeNodes.IndexOf(parent) : 0;
            if (parent != null && parentIndex < 0)
                return;

            // itemIndex starts as the item's index among its siblings. The level step below adds
            // the number of deeper nodes shown in front of it.
            int itemIndex = collection.IndexOf(item);
            if (levelIndex)
            {
                int si = parentIndex;
                bool isfirt = itemIndex == 0;
                IObjectExtension index = itemIndex > 0 ? collection[itemIndex - 1] : parent;
                int pi = index != null ? TreeNodes.IndexOf(index) : 0;
                // Starting at the previous sibling, or at the parent for a first child, the scan
                // moves pi past that sibling's shown descendants, which are the nodes deeper than
                // item.
                if (!isfirt)
                {
                    for (int i = pi + 1; i < TreeNodes.Count; i++)
                    {
                        IObjectExtension n = TreeNodes[i];
                        if (n.TreeLevel <= item.TreeLevel)
                            break;
                        pi++;
                    }
                }

                //计算显示级别索引
                pi -= si;
                // Example, levels in brackets: a root item at sibling index 1 with TreeNodes
                // [A(0), A1(1), A2(1), B(0)]. si is 0; pi starts at A's 0, and the scan moves it
                // to 2, stopping at B. Taking 3 nodes from 0 finds A1 and A2 deeper than level 0,
                // so itemIndex becomes 3 and the item is inserted between A2 and B.
                if (pi >= 0)
                    itemIndex += TreeNodes
                        .Skip(si)
                        .Take(pi + 1)
                        .Where(n => n.TreeLevel > item.TreeLevel)
                        .Count();
            }
            if (parent != null)
                parentIndex++;
            TreeNodes.Insert(parentIndex + itemIndex, item);
        }

        /// <summary>
        /// 树移除节点
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="item"></param>
        /// <param name="collection"></param>
        internal void TreeNodeRemoved(IObjectExtension parent, IObjectExtension item, ObjectExtensionCollection collection)
        {
            if (!GenerateTreeNodes)
                return;
            if (item == null || collection == null)
                return;

            // Only the item itself is removed; its descendants are removed by ClearChildren.
            if (!TreeNodes.Contains(item))
                return;

            TreeNodes.Remove(item);
        }
    }

    /// <summary>
    /// 可展开操作器
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class ExpandableOperator<T> : ExpandableOperator
    {
        /// <summary>
        /// Checked in InitExpanded against each item's source item; when it is null, only the
        /// auto-expand-first rule applies.
        /// </summary>
        public Func<T, bool> ExpandPredicate { get; set; }

        /// <summary>
        /// Supplied by the creator and shared with ExpandableArgs, so changes here are visible to
        /// whoever passed the list in. It is kept parallel to expandedObjects.
        /// </summary>
        private IList<T> expandedItems;
        /// <summary>
        /// The expanded extensions. Membership in this list, not in expandedItems, decides GetState
        /// and whether ExpandItem or DeexpandItem change anything.
        /// </summary>
        private IList<IObjectExtension> expandedObjects;
        private Action<ExpandableArgs<T>> notify;
        /// <summary>
        /// One instance handed to every notify call; it reads the two lists live.
        /// </summary>
        private ExpandableArgs<T> expandableArgs;

        /// <summary>
        /// 可管理的扩展集合操作器
        /// </summary>
        /// <param name="collection">操作器所属的集合</param>
        /// <param name="expandedItems">展开的项</param>
        /// <param name="notify">邦定到集合控件的事件</param>
        public ExpandableOperator(ObjectExtensionCollection collection, IList<T> expandedItems, Action<ExpandableArgs<T>> notify) : base(collection)
        {
            this.expandedItems = expandedItems;
            this.expandedObjects = new List<IObjectExtension>();
            this.expandableArgs = new ExpandableArgs<T>(this.expandedItems, this.expandedObjects);
            this.notify = notify;
        }

        /// <summary>
        /// 展开的项
        /// </summary>
        public IList<T> ExpandedItems
        {
            get { return expandedItems; }
        }

        /// <summary>
        /// 展开的扩展项
        /// </summary>
        public override IEnumerable ExpandedObjects
        {
            get { return expandedObjects; }
        }

        /// <summary>
        /// 展开的扩展项
        /// </summary>
        public virtual IEnumerable<IObjectExtension> ExpandedExtendedItems
        {
            get { return expandedObjects; }
        }

        /// <summary>
        /// 是否已经包含项
        /// </summary>
        public override bool HasExpandedItems
        {
            get { return expandedItems.Count > 0; }
        }

        public override void InitExpanded(IObjectExtension item)
        {
            if (item == null)
                return;

            // Only the first item initialized while nothing is expanded gets auto-expanded. After
            // that, HasExpandedItems stays true until that item is collapsed or Reset runs.
            if (!HasExpandedItems && AutoExpandFirstItem)
                ExpandItem(item, true, true, true);

            // The predicate is applied on its own, and expanding an already expanded item changes
            // nothing, so both rules may match the same item without harm to the lists.
            if (ExpandPredicate != null && ExpandPredicate((T)item.GetSourceItem()))
                ExpandItem(item, true, true, true);
        }

        public override bool GetState(object item)
        {
            if (item == null)
                return false;

            // Contains<object> compares the extension instances with Equals.
            return expandedObjects.Contains<object>(item);
        }

        public override void SetState(object item, bool state)
        {
            if (item == null)
                return;

            // delegateToDescriptor is false because this overload is the one the descriptor's
            // SetValue calls; writing back to the descriptor from here would re-enter it.
            SetState(item, state, false);
        }

        public override void SetState(object item, bool state, bool delegateToDescriptor)
        {
            if (item == null)
                return;

            var extendedItem = (IObjectExtension)item;
            if (state)
                ExpandItem(extendedItem, true, true, delegateToDescriptor);
            else
                DeexpandItem(extendedItem, true, true, delegateToDescriptor);
        }

        public override void SetState(IList expandItems, IList deexpandItems)
        {
            // Expands first, then collapses, and writes the result to each item's descriptor. When
            // anything changed, notify is called once more at the end, in addition to the per-item
            // calls made by ExpandItem and DeexpandItem.
            bool refresh = false;
            if (expandItems != null)
            {
                foreach (var item in expandItems)
                {
                    // Each element must be an IObjectExtension; any other element makes the cast
                    // throw.
                    var extendedItem = (IObjectExtension)item;
                    if (ExpandItem(extendedItem, false, false, true))
                        refresh = true;
                }
            }
            if (deexpandItems != null)
            {
                foreach (var item in deexpandItems)
                {
                    var extendedItem = (IObjectExtension)item;
                    if (DeexpandItem(extendedItem, false, false, true))
                        refresh = true;
                }
            }

            if (refresh)
            {
                if (notify != null)
                    notify(expandableArgs);
            }
        }

        /// <summary>
        /// 展开项
        /// </summary>
        /// <param name="item">项</param>
        /// <param name="delegateToDescriptor">是否修改扩展描述器中可展开项目的值</param>
        /// <returns>当改变时，返回 <c>true</c>.</returns>
        private bool ExpandItem(IObjectExtension item, bool raisenotify, bool raiseselected, bool delegateToDescriptor)
        {
            bool refresh = false;
            // An item that is already expanded changes nothing and raises nothing, but the
            // descriptor step below still runs.
            if (!expandedObjects.Contains(item))
            {
                refresh = true;
                expandedObjects.Add(item);
                expandedItems.Add((T)item.GetSourceItem());
                // notify runs before the Expanded handlers and before tree children are added.
                if (notify != null)
                    notify(expandableArgs);
                RaiseExpanded(item);
            }

            if (delegateToDescriptor)
            {
                IObjectExtensionDescriptorInternal itemDescriptor = (IObjectExtensionDescriptorInternal)item.GetDescriptor();
                // The IsExpanded check ends the round trip: SetExpanded calls back into SetState
                // with delegateToDescriptor false, which finds the item already in expandedObjects
                // and returns.
                if (itemDescriptor.ExpandablePropertyDescriptor != null && !itemDescriptor.ExpandablePropertyDescriptor.IsExpanded(item))
                    itemDescriptor.ExpandablePropertyDescriptor.SetExpanded(item, true);
            }
            return refresh;
        }

        /// <summary>
        /// 折叠项
        /// </summary>
        /// <param name="item">项</param>
        /// <param name="delegateToDescriptor">是否修改扩展描述器中可折叠项目的值</param>
        /// <returns>当改变时，返回 <c>true</c>.</returns>
        private bool DeexpandItem(IObjectExtension item, bool raisenotify, bool raiseselected, bool delegateToDescriptor)
        {
            bool refresh = false;
            // Mirror of ExpandItem: it removes the item from both lists, notifies, raises
            // Deexpanded and clears tree children. The descriptor is set to false only if it still
            // reads true.
            if (expandedObjects.Contains(item))
            {
                refresh = true;
                expandedObjects.Remove(item);
                // List.Remove drops the first source item equal to this one.
                expandedItems.Remove((T)item.GetSourceItem());
                if (notify != null)
                    notify(expandableArgs);
                RaiseDeexpanded(item);
            }

            if (delegateToDescriptor)
            {
                IObjectExtensionDescriptorInternal itemDescriptor = (IObjectExtensionDescriptorInternal)item.GetDescriptor();
                if (itemDescriptor.ExpandablePropertyDescriptor != null && itemDescriptor.ExpandablePropertyDescriptor.IsExpanded(item))
                    itemDescriptor.ExpandablePropertyDescriptor.SetExpanded(item, false);
            }
            return refresh;
        }

        internal override void Reset()
        {
            // No notify call or Deexpanded event is made, and the descriptors keep their values.
            // Because expandedItems came from the creator, the creator's list is emptied too.
            base.Reset();
            // expandedItems and expandedObjects are cleared here; TreeNodes keeps its
            // contents.
            expandedItems.Clear();
            expandedObjects.Clear();
        }
    }
}
