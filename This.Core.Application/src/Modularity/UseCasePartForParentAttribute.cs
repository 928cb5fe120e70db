using System;

using This.Regions;

namespace This.Modularity
{
	/// <summary>
	/// Defines a use case part for a specific parent <see cref="UseCase"/>.
	/// </summary>
	/// <seealso cref="This.Modularity.UseCasePartAttribute" />
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class UseCasePartForParentAttribute : UseCasePartAttribute
	{
		/// <summary>
		/// Gets the parent use case key.
		/// </summary>
		/// <value>
		/// The parent use case key.
		/// </value>
		public Object ParentUseCaseKey { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePartForParentAttribute" /> class.
		/// </summary>
		/// <param name="usecaseKey">The use case key.</param>
		/// <param name="parentUseCase">The key of the parent use case this part is for. Can be <c>null</c> if the part should be used for all usecases.</param>
		/// <remarks>
		/// Use this constructor when the view is resolved by services instead of a region.
		/// </remarks>
		public UseCasePartForParentAttribute(Object usecaseKey, Object parentUseCase)
			: base(usecaseKey)
		{
			ParentUseCaseKey = parentUseCase;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePartForParentAttribute" /> class.
		/// </summary>
		/// <param name="usecaseKey">The use case key.</param>
		/// <param name="regionKey">The region key.</param>
		/// <param name="viewType">Type of the view.</param>
		/// <param name="parentUseCase">The key of the parent use case this part is for. Can be <c>null</c> if the part should be used for all usecases.</param>
		public UseCasePartForParentAttribute(Object usecaseKey, Object regionKey, Type viewType, Object parentUseCase)
			: base(usecaseKey, regionKey, viewType)
		{
			ParentUseCaseKey = parentUseCase;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePartForParentAttribute"/>.
		/// </summary>
		/// <param name="usecaseKey">The use case key.</param>
		/// <param name="usecasePartKey">The use case part key.</param>
		/// <param name="regionKey">The region key used to display the part.</param>
		/// <param name="viewType">Type of the view to display.</param>
		/// <param name="parentUseCase">The key of the parent use case this part is for. Can be <c>null</c> if the part should be used for all usecases.</param>
		public UseCasePartForParentAttribute(Object usecaseKey, Object usecasePartKey, Object regionKey, Type viewType, Object parentUseCase)
			: base(usecaseKey, usecasePartKey, regionKey, viewType)
		{
			ParentUseCaseKey = parentUseCase;
		}

		/// <summary>
		/// Determines whether this part is for the given instance of a usecase.
		/// </summary>
		/// <param name="usecase">The usecase.</param>
		/// <returns>
		///   <c>true</c> if this part is for the given usecase instance; otherwise, <c>false</c> .
		/// </returns>
		public override Boolean IsFor(UseCase usecase)
		{
			// A use case with no parent never matches, even when ParentUseCaseKey is null, so a
			// null parent key does not cover root use cases.
			if ((usecase == null) || (usecase.Parent == null))
				return false;

			// Matching is delegated to the parent's key comparison, so key equality rules come
			// from HasKey rather than reference equality.
			return usecase.Parent.HasKey(ParentUseCaseKey);
		}

		/// <summary>
		/// Gets the selector used to determine if an instance of a usecase contains an instance of a usecase part.
		/// </summary>
		/// <returns>
		/// <see cref="RegionViewSelector" /> - or - <c>null</c>.
		/// <c>null</c> means: Every instance of the part will be displayed.
		/// </returns>
		public override RegionViewSelector GetSelector()
		{
			// A new selector is created per call; it captures only the parent key, so instances
			// are interchangeable.
			return new ParentRegionViewSelector(ParentUseCaseKey);
		}

		#region private class ParentRegionViewSelector

		/// <summary>
		/// Region-side counterpart to IsFor: filters displayed parts by the parent key of the use
		/// case they belong to.
		/// </summary>
		private class ParentRegionViewSelector : RegionViewSelector
		{
			public Object ParentUseCaseKey { get; private set; }

			public ParentRegionViewSelector(Object parentUseCaseKey)
			{
				ParentUseCaseKey = parentUseCaseKey;
			}

			public override Boolean IsFor(UseCasePart part)
			{
				// Any missing link in part, use case or parent gives false instead of throwing.
				return part?.UseCase?.Parent?.HasKey(ParentUseCaseKey) == true;
			}
		}

		#endregion
	}
}
