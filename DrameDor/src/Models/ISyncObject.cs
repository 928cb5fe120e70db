namespace DrameDor.Models
{
    /// <summary>
    /// Gives the global concept of a <c>SyncObject</c> which is a general
    /// container for streams of objects that require synchronisation with
    /// the server in global scope.
    /// </summary>
    public interface ISyncObject
    {
        /// <summary>
        /// Turns on synchronisation for this object; until it is called, changes stay local.
        /// </summary>
        void EnableSync();
    }
}
