/*
 * Use case that creates its own single part: each constructor first runs the base constructor,
 * which adds the children, and then adds a UseCasePart<TViewModel>, passing partKey when one is
 * given. Constructors without an explicit key use typeof(TViewModel) as the key, so a parent finds
 * them with Get<TViewModel>(). By C# overload resolution, a string passed as the first argument
 * before a scope binds to the header overloads, so it becomes the header and the key stays
 * typeof(TViewModel).
 */
using This.Internal;
using This.Regions;
using This.Resources;

namespace This.Modularity
{
    public class UseCase<TViewModel> : UseCase
    {
        public UseCase(UseCaseScope scope, params UseCase[] children)
            : base(typeof(TViewModel), scope, children)
        {
            AddPart(new UseCasePart<TViewModel>());
        }

        public UseCase(UseCaseScope scope, object partKey, params UseCase[] children)
            : base(typeof(TViewModel), scope, children)
        {
            AddPart(new UseCasePart<TViewModel>(partKey));
        }

        public UseCase(object key, UseCaseScope scope, params UseCase[] children)
            : base(key, scope, children)
        {
            AddPart(new UseCasePart<TViewModel>());
        }

        public UseCase(object key, UseCaseScope scope, object partKey, params UseCase[] children)
            : base(key, scope, children)
        {
            AddPart(new UseCasePart<TViewModel>(partKey));
        }

        public UseCase(string header, UseCaseScope scope, params UseCase[] children)
            : base(typeof(TViewModel), header, scope, children)
        {
            AddPart(new UseCasePart<TViewModel>());
        }

        public UseCase(string header, UseCaseScope scope, object partKey, params UseCase[] children)
            : base(typeof(TViewModel), header, scope, children)
        {
            AddPart(new UseCasePart<TViewModel>(partKey));
        }

        public UseCase(string header, object key, UseCaseScope scope, params UseCase[] children)
            : base(key, header, scope, children)
        {
            AddPart(new UseCasePart<TViewModel>());
        }

        public UseCase(string header, object key, UseCaseScope scope, object partKey, params UseCase[] children)
            : base(key, header, scope, children)
        {
            AddPart(new UseCasePart<TViewModel>(partKey));
        }
    }
}
