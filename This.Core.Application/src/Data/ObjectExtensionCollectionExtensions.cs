/*
 * Fluent configuration for an ObjectExtensionCollection. ForType and ExtendsWith register
 * descriptors, SelectionChanged and ExpandedChanged install a new selection or expandable operator
 * and return a builder bound to that operator and the collection, and Filter and Sort replace the
 * filter or sort operator, which refreshes the collection. Because filtering and sorting read the
 * root collection's operators, Filter and Sort matter only when called on a root collection.
 */
using This.Internal;

namespace This.Data
{
    public static class ObjectExtensionCollectionExtensions
    {
        public static ObjectExtensionDescriptor<T> ForType<T>(this ObjectExtensionCollection collection)
        {
            Guard.ThrowArgumentNullException(collection);

            return collection.GetOrCreateDescriptor<T>();
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when T already has a descriptor of another form, e.g.
        /// one created by ForType&lt;T&gt;() or ForType&lt;T, V&gt;() with a different V.
        /// </summary>
        public static ObjectExtensionDescriptor<T, U> ForType<T, U>(this ObjectExtensionCollection collection) where U : ObjectExtension<T>, new()
        {
            Guard.ThrowArgumentNullException(collection);

            return collection.GetOrCreateDescriptor<T, U>();
        }

        /// <summary>
        /// Replaces any descriptor already registered under the descriptor's component type,
        /// including one created by ForType.
        /// </summary>
        public static void ExtendsWith<T>(this ObjectExtensionCollection collection, ObjectExtensionDescriptor<T> descriptor)
        {
            Guard.ThrowArgumentNullException(collection);
            Guard.ThrowArgumentNullException(descriptor);

            collection.SetDescriptor(descriptor);
        }

        /// <summary>
        /// Each call replaces the collection's SelectionOperator; notify may be null, as the
        /// parameterless overload passes.
        /// </summary>
        public static IDefineNotifySelectionChanged<T> SelectionChanged<T>(this ObjectExtensionCollection collection, System.Action<SelectionArgs<T>> notify)
        {
            Guard.ThrowArgumentNullException(collection);

            var op = new SelectionOperator<T>(notify);
            collection.SelectionOperator = op;

            return new DefineNotifySelectionChanged<T>(op, collection);
        }

        public static IDefineNotifySelectionChanged<T> SelectionChanged<T>(this ObjectExtensionCollection collection)
        {
            return collection.SelectionChanged<T>(null);
        }

        /// <summary>
        /// Each call replaces the collection's ExpandableOperator, which the Tree property reads,
        /// and the supplied list is handed to the operator as is.
        /// </summary>
        public static IDefineNotifyExpandedChanged<T> ExpandedChanged<T>(this ObjectExtensionCollection collection, System.Collections.Generic.IList<T> list, System.Action<ExpandableArgs<T>> notify)
        {
            Guard.ThrowArgumentNullException(collection);
            Guard.ThrowArgumentNullException(list);

            var op = new ExpandableOperator<T>(collection, list, notify);
            collection.ExpandableOperator = op;

            return new DefineNotifyExpandedChanged<T>(op, collection);
        }

        /// <summary>
        /// Starts from a new, empty List&lt;T&gt;.
        /// </summary>
        public static IDefineNotifyExpandedChanged<T> ExpandedChanged<T>(this ObjectExtensionCollection collection, System.Action<ExpandableArgs<T>> notify)
        {
            return collection.ExpandedChanged(new System.Collections.Generic.List<T>(), notify);
        }

        public static IDefineNotifyExpandedChanged<T> ExpandedChanged<T>(this ObjectExtensionCollection collection, System.Collections.Generic.IList<T> list)
        {
            return collection.ExpandedChanged(list, null);
        }

        public static IDefineNotifyExpandedChanged<T> ExpandedChanged<T>(this ObjectExtensionCollection collection)
        {
            return collection.ExpandedChanged<T>(new System.Collections.Generic.List<T>(), null);
        }

        /// <summary>
        /// Each Filter overload only changes the delegate shape; every call discards the previous
        /// filter operator and refreshes.
        /// </summary>
        public static void Filter<T>(this ObjectExtensionCollection collection, System.Func<IObjectExtension, T, bool> filter)
        {
            collection.FilterOperator = new FilterOperator<T>(filter);
        }

        public static void Filter<T>(this ObjectExtensionCollection collection, System.Func<T, bool> filter)
        {
            collection.FilterOperator = new FilterOperator<T>(filter);
        }

        public static void Filter<T>(this ObjectExtensionCollection collection, System.Func<IObjectExtension<T>, bool> filter)
        {
            collection.FilterOperator = new FilterOperator<T>(filter);
        }

        public static void Filter(this ObjectExtensionCollection collection, System.Func<IObjectExtension, bool> filter)
        {
            collection.FilterOperator = new FilterOperator(filter);
        }

        /// <summary>
        /// No canSort delegate is given here.
        /// </summary>
        public static void Sort<T>(this ObjectExtensionCollection collection, System.Func<T, T, int> compare)
        {
            collection.SortOperator = new SortOperator<T>(compare);
        }

        public static void Sort<T>(this ObjectExtensionCollection collection, System.Func<T, T, int> compare, System.Func<bool> canSort)
        {
            collection.SortOperator = new SortOperator<T>(compare, canSort);
        }

        /// <summary>
        /// SortOperatorWithExtension compares the extensions themselves rather than their typed
        /// source values.
        /// </summary>
        public static void Sort(this ObjectExtensionCollection collection, System.Func<IObjectExtension, IObjectExtension, int> compare)
        {
            collection.SortOperator = new SortOperatorWithExtension(compare);
        }

        public static void Sort(this ObjectExtensionCollection collection, System.Func<IObjectExtension, IObjectExtension, int> compare, System.Func<bool> canSort)
        {
            collection.SortOperator = new SortOperatorWithExtension(compare, canSort);
        }
    }
}
