/*
 * Publish/subscribe event that passes one LocalChunk model to subscribers.
 */
using This.Events;

namespace DrameDor.Events
{
    public class ChunkProcessingFinishedEvent : PubSubEvent<Models.LocalChunk>
    {
    }
}
