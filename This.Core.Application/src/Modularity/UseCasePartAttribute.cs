using System;

using This.Regions;

namespace This.Modularity
{
	/// <summary>
	/// Attribute exposing a <see cref="UseCasePart"/>.
	/// </summary>
	/// <seealso cref="System.Attribute" />
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
	public class UseCasePartAttribute : Attribute
	{
		/// <summary>
		/// Gets the use case key.
		/// </summary>
		/// <value>
		/// The use case key.
		/// </value>
		public Object UseCaseKey { get; private set; }

		/// <summary>
		/// Gets the use case part key (- usually just the id of the viewmodel, only needed if you have
		/// multiple instances of the usecaseparts viewmodel - ).
		/// </summary>
		public Object UseCasePartKey { get; private set; }

		/// <summary>
		/// Gets the region key - meta information used to display a UseCasePart in a region.
		/// </summary>
		/// <value>
		/// The region key information.
		/// </value>
		public Object RegionKey { get; private set; }

		/// <summary>
		/// Gets the type of the view that acts as a visualization for the viewmodel - meta information used to display a UseCasePart in a region.
		/// </summary>
		/// <value>
		/// The type of the view.
		/// </value>
		public Type ViewType { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePartAttribute" /> class.
		/// </summary>
		/// <param name="usecaseKey">The use case key.</param>
		/// <remarks>
		/// Use this constructor when the view is resolved by services instead of a region.
		/// </remarks>
		public UseCasePartAttribute(Object usecaseKey)
		{
			// No null check is made here; any of the keys may stay null, and the shorter
			// constructors leave RegionKey and ViewType null.
			UseCaseKey = usecaseKey;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePartAttribute" /> class.
		/// </summary>
		/// <param name="usecaseKey">The use case key.</param>
		/// <param name="usecasePartKey">The use case part key.</param>
		/// <remarks>
		/// Use this constructor when the view is resolved by services instead of a region.
		/// </remarks>
		public UseCasePartAttribute(Object usecaseKey, Object usecasePartKey)
			: this(usecaseKey)
		{
			// When left null, the part key is expected to default elsewhere; this attribute does
			// not supply one.
			UseCasePartKey = usecasePartKey;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePartAttribute"/> class.
		/// </summary>
		/// <param name="usecaseKey">The use case key.</param>
		/// <param name="regionKey">The region key used to display the part.</param>
		/// <param name="viewType">Type of the view to display.</param>
		public UseCasePartAttribute(Object usecaseKey, Object regionKey, Type viewType)
			: this(usecaseKey)
		{
			// RegionKey and ViewType are set together; the two-key constructor without them is
			// meant for parts whose view is not placed in a region.
			this.RegionKey = regionKey;
			this.ViewType = viewType;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCasePartAttribute" /> class.
		/// </summary>
		/// <param name="usecaseKey">The use case key.</param>
		/// <param name="usecasePartKey">The use case part key.</param>
		/// <param name="regionKey">The region key used to display the part.</param>
		/// <param name="viewType">Type of the view to display.</param>
		public UseCasePartAttribute(Object usecaseKey, Object usecasePartKey, Object regionKey, Type viewType)
			: this(usecaseKey, usecasePartKey)
		{
			this.RegionKey = regionKey;
			this.ViewType = viewType;
		}

		/// <summary>
		/// Determines whether this part is for a specific instance of a usecase.
		/// </summary>
		/// <param name="usecase">The usecase.</param>
		/// <returns>
		///   <c>true</c> if this part is for the given usecase instance; otherwise, <c>false</c> .
		/// </returns>
		public virtual Boolean IsFor(UseCase usecase)
			=> true;

		/// <summary>
		/// Gets the selector used to determine if an instance of a usecase contains a specific instance of a usecase part.
		/// </summary>
		/// <returns>
		/// <see cref="RegionViewSelector"/> - or - null.
		/// <c>null</c> means: Every instance of the part will be displayed.
		/// </returns>
		public virtual RegionViewSelector GetSelector()
			=> null;
	}
}
