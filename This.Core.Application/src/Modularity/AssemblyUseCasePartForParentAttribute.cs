/*
 * Narrows an assembly use case part to use cases whose parent matches any of several keys. IsFor
 * checks a use case directly. GetSelector hands the same key array to a nested RegionViewSelector,
 * which applies the identical parent-key test to a UseCasePart through its owning use case.
 */
using System;
using This.Internal;
using This.Regions;

namespace This.Modularity
{
    public class AssemblyUseCasePartForParentAttribute : AssemblyUseCasePartAttribute
    {
        /// <summary>
        /// Any-of list of keys for the parent use case; null or empty makes every match fail.
        /// </summary>
        public object[] ParentUseCaseKey { get; private set; }

        public AssemblyUseCasePartForParentAttribute(object usecaseKey, object regionKey, Type viewModelType, Type viewType, params object[] parentUsecaseKey)
            : base(usecaseKey, regionKey, viewModelType, viewType)
        {
            ParentUseCaseKey = parentUsecaseKey;
        }

        /// <summary>
        /// Matches only the immediate parent, not grandparents. A root use case (no Parent) never
        /// matches. With keys {A, B}, a use case whose parent is keyed B matches on the second key.
        /// </summary>
        public override bool IsFor(UseCase usecase)
        {
            if (usecase == null || usecase.Parent == null || ParentUseCaseKey == null)
                return false;

            foreach (object parentUseCaseKey in ParentUseCaseKey)
            {
                if (usecase.Parent.HasKey(parentUseCaseKey))
                    return true;
            }

            return false;
        }

        public override RegionViewSelector GetSelector()
        {
            // The selector shares this attribute's key array rather than a copy, so both test
            // against the same keys.
            return new ParentRegionViewSelector(ParentUseCaseKey);
        }

        private class ParentRegionViewSelector : RegionViewSelector
        {
            public object[] ParentUseCaseKey { get; private set; }

            public ParentRegionViewSelector(object[] parentUseCaseKey)
            {
                ParentUseCaseKey = parentUseCaseKey;
            }

            /// <summary>
            /// Same rule as the outer IsFor, applied through part.UseCase; a part not yet attached
            /// to a use case never matches.
            /// </summary>
            public override bool IsFor(UseCasePart part)
            {
                if (part == null || part.UseCase == null || part.UseCase.Parent == null || ParentUseCaseKey == null)
                    return false;

                foreach (object parentUseCaseKey in ParentUseCaseKey)
                {
                    if (part != null && part.UseCase != null && part.UseCase.Parent != null && part.UseCase.Parent.HasKey(parentUseCaseKey) == true)
                        return true;
                }

                return false;
            }
        }
    }
}
