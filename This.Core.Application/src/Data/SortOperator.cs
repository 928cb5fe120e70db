/*
 * Compares extensions for sorting. The base ranks every pair as equal and always allows sorting,
 * the generic form unwraps source items and applies a supplied comparison, and the extension form
 * compares the extensions themselves.
 */
using System;

namespace This.Data
{
    internal class SortOperator
    {
        protected SortOperator()
        {
        }


        public virtual int Compare(IObjectExtension extension1, IObjectExtension extension2)
        {
            // Returns zero for every pair, so the base ranks all items as equal.
            return 0;
        }

        public virtual bool CanSort()
        {
            return true;
        }
    }

    internal class SortOperator<T> : SortOperator
    {
        protected Func<T, T, int> compare;
        protected Func<bool> canSort;

        public SortOperator(Func<T, T, int> compare) : this(compare, () => true)
        {
        }

        public SortOperator(Func<T, T, int> compare, Func<bool> canSort)
        {
            // Both delegates are required; the single-argument constructor supplies a canSort that
            // always returns true.
            this.compare = compare ?? throw new ArgumentNullException("compare");
            this.canSort = canSort ?? throw new ArgumentNullException("canSort");
        }

        public override bool CanSort()
        {
            return this.canSort();
        }

        public override int Compare(IObjectExtension extension1, IObjectExtension extension2)
        {
            // Both source items are cast to T, so they must be of that type.
            return this.compare((T)extension1.GetSourceItem(), (T)extension2.GetSourceItem());
        }
    }

    internal class SortOperatorWithExtension : SortOperator<IObjectExtension>
    {
        public SortOperatorWithExtension(Func<IObjectExtension, IObjectExtension, int> compare) : base(compare)
        {
        }

        public SortOperatorWithExtension(Func<IObjectExtension, IObjectExtension, int> compare, Func<bool> canSort) : base(compare, canSort)
        {
        }

        public override int Compare(IObjectExtension extension1, IObjectExtension extension2)
        {
            // Skips the source-item unwrapping and passes the extensions to the comparison as they
            // are.
            return this.compare(extension1, extension2);
        }
    }
}
