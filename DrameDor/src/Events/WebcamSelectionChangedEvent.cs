/*
 * Publish/subscribe event whose payload is a WebcamInfo device description.
 */
using This.Events;

namespace DrameDor.Events
{
    public class WebcamSelectionChangedEvent : PubSubEvent<Models.WebcamInfo>
    {
    }
}
