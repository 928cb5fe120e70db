using System;

namespace This.Events
{
    /// <summary>
    /// Provides access to a <see cref="System.Delegate"/>.
    /// </summary>
    public interface IDelegateReference
    {
        /// <summary>
        /// Retrieves the referenced <see cref="System.Delegate"/>.
        /// </summary>
        Delegate Target { get; }
    }
}
