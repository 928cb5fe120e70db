/*
 * Publish/subscribe event whose payload is a VideoSectionUIModel instance.
 */
using This.Events;

namespace DrameDor.Events
{
    public class SectionSelectedEvent : PubSubEvent<Models.VideoSectionUIModel>
    {
    }
}
