/*
 * Typed use case that adds one part pairing the view model type with the view type for a region
 * key, on top of a base use case built from a key, an optional header, a scope and child use
 * cases.
 */
using This.Internal;
using This.ViewModels;

namespace This.Modularity
{
	public class UseCase<TViewModel, TView> : UseCase
	{
		/// <summary>
		/// Overloads without a key pass the view model type to the base where the others pass key,
		/// so for example UseCase&lt;A, B&gt; gets typeof(A) there.
		/// </summary>
		public UseCase(object regionKey, UseCaseScope scope, params UseCase[] children)
			: base(typeof(TViewModel), scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(regionKey));
		}

		/// <summary>
		/// Overloads with partKey give the part that explicit key, while the others build the part
		/// from the region key alone.
		/// </summary>
		public UseCase(object regionKey, UseCaseScope scope, object partKey, params UseCase[] children)
			: base(typeof(TViewModel), scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(partKey, regionKey));
		}

		public UseCase(object key, object regionKey, UseCaseScope scope, params UseCase[] children)
			: base(key, scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(regionKey));
		}

		public UseCase(object key, object regionKey, UseCaseScope scope, object partKey, params UseCase[] children)
			: base(key, scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(partKey, regionKey));
		}

		public UseCase(string header, object regionKey, UseCaseScope scope, params UseCase[] children)
			: base(typeof(TViewModel), header, scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(regionKey));
		}

		public UseCase(string header, object regionKey, UseCaseScope scope, object partKey, params UseCase[] children)
			: base(typeof(TViewModel), header, scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(partKey, regionKey));
		}

		public UseCase(string header, object key, object regionKey, UseCaseScope scope, params UseCase[] children)
			: base(key, header, scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(regionKey));
		}

		public UseCase(string header, object key, object regionKey, UseCaseScope scope, object partKey, params UseCase[] children)
			: base(key, header, scope, children)
		{
			AddPart(new UseCasePart<TViewModel, TView>(partKey, regionKey));
		}
	}
}
