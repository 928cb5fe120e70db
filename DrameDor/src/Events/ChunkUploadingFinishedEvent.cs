/*
 * Internal publish/subscribe event carrying a LocalChunk model as payload.
 */
using This.Events;

namespace DrameDor.Events
{
    class ChunkUploadingFinishedEvent : PubSubEvent<Models.LocalChunk>
    {
    }
}
