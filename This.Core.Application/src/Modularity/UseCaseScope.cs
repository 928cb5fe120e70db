using System;
using System.Diagnostics.CodeAnalysis;

using This.Internal;

namespace This.Modularity
{
	/// <summary>
	/// Defines the scope of a <see cref="UseCase"/>.
	/// </summary>
	[SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses",
		Justification = "Used in the framework internal.")]
	public class UseCaseScope
	{
		/// <summary>
		/// Null means no explicit choice was made; IsMultiScope then treats the scope as single.
		/// </summary>
		private Boolean? isMultiScope;

		/// <summary>
		/// Gets the key.
		/// </summary>
		public Object Key { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCaseScope"/> class.
		/// </summary>
		public UseCaseScope()
		{
			// With no key given the scope is its own key, so two default-constructed scopes never
			// compare equal.
			this.Key = this;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCaseScope" /> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="key"/></exception>
		public UseCaseScope(Object key)
		{
			Guard.ThrowArgumentNullException(key, nameof(key));

			this.Key = key;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UseCaseScope"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="isMultiScope">if set to <c>true</c> the scope can have multiple instances at the same time.
		/// if set to <c>false</c> the scope can only have one instance at the same time.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="key"/></exception>
		public UseCaseScope(Object key, Boolean isMultiScope)
			: this(key)
		{
			this.isMultiScope = isMultiScope;
		}

		/// <summary>
		/// Determines whether the instances of this scope are considered a single scope or
		/// a scope with multiple instances.
		/// </summary>
		/// <param name="newActivation">The new activation.</param>
		public virtual Boolean IsMultiScope(UseCase newActivation)
		{
			if (isMultiScope.HasValue)
				return isMultiScope.Value;

			// Default when unset: a single-instance scope.
			return false;
		}

		internal static Boolean IsUseCaseScopeKeyEqual(Object key1, Object key2)
			=> KeyOperations.IsKeyEqual(key1, key2);
	}
}
