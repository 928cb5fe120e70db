/*
 * Publish/subscribe event whose payload is a recorder state enum value.
 */
using This.Events;

namespace DrameDor.Events
{
    
    public class WebCamStatusChangedEvent : PubSubEvent<SharpPlayer.RecorderStateEnum>
    {
    }
}
