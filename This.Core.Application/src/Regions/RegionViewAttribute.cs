/*
 * Placed on view classes, possibly several times, to declare the region and use case a view
 * belongs to, and optionally the use-case part.
 */
using System;

namespace This.Regions {
    /// <summary>
    /// AllowMultiple permits one view to serve several regions or use cases.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class RegionViewAttribute : Attribute {
        public object RegionKey { get; private set; }
        public object UseCaseKey { get; private set; }
        public object UseCasePartKey { get; private set; }


        public RegionViewAttribute(
            object regionKey, 
            object useCaseKey, 
            object useCasePartKey) {

            this.RegionKey = regionKey;
            this.UseCaseKey = useCaseKey;
            this.UseCasePartKey = useCasePartKey;
        }
        /// <summary>
        /// Leaves UseCasePartKey null; neither constructor checks its arguments for null.
        /// </summary>
        public RegionViewAttribute(
            object regionKey, 
            object useCaseKey) {

            this.RegionKey = regionKey;
            this.UseCaseKey = useCaseKey;
        }
    }
}
