/*
 * Assembly-level attribute, repeatable per assembly, that records a use case key, a region key, a
 * view model type and a view type. This base version accepts every use case in IsFor and supplies
 * no region view selector. Subclasses narrow both by overriding them.
 */
using System;
using This.Internal;
using This.Regions;

namespace This.Modularity
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = true, AllowMultiple = true)]
    public class AssemblyUseCasePartAttribute : Attribute
    {
        public object UseCaseKey { get; private set; }

        public object RegionKey { get; private set; }

        public Type ViewModelType { get; private set; }
        
        public Type ViewType { get; private set; }

        public AssemblyUseCasePartAttribute(object usecaseKey, object regionKey, Type viewModelType, Type viewType)
        {
            UseCaseKey = usecaseKey;
            RegionKey = regionKey;
            ViewType = viewType;
            ViewModelType = viewModelType;
        }

        public virtual bool IsFor(UseCase usecase)
        {
            return true;
        }

        public virtual RegionViewSelector GetSelector()
        {
            // Null means no selector; the parent-scoped subclass returns one instead.
            return null;
        }
    }
}
