/*
 * Publish/subscribe event that hands subscribers a VideoSectionUIModel payload.
 */
using This.Events;

namespace DrameDor.Events
{
    public class SkipToTimeEvent : PubSubEvent<Models.VideoSectionUIModel>
    {
    }
}
