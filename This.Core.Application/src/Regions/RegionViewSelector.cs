using This.Modularity;

namespace This.Regions {
	/// <summary>
	/// Abstrakte Klasse die nur bestimmte UseCaseParts als zum View gehoerig kennzeichnet
	/// </summary>
    public abstract class RegionViewSelector {
        /// <summary>
        /// Returning false excludes the part even when all of its keys match.
        /// </summary>
        public abstract bool IsFor(UseCasePart part);
    }
}
