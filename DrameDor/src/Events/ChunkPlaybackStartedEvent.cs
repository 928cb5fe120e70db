/*
 * Publish/subscribe event whose payload is a LocalChunk model instance.
 */
using This.Events;

namespace DrameDor.Events
{
    public class ChunkPlaybackStartedEvent : PubSubEvent<Models.LocalChunk>
    {
    }
}
