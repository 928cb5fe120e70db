using System.Windows.Threading;

namespace This.Events
{
    /// <summary>
    /// Defines a class that manages publication and subscription to events.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// The constraint needs a public parameterless constructor, so an event type can be created
        /// on request.
        /// </summary>
        TEventType GetEvent<TEventType>()
            where TEventType : EventBase, new();
    }
}
