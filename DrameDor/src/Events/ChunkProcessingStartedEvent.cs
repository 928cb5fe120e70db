/*
 * Internal publish/subscribe event whose payload is a single string.
 */
using This.Events;

namespace DrameDor.Events
{
    class ChunkProcessingStartedEvent : PubSubEvent<string>
    {
    }
}
