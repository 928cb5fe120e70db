/*
 * Publish/subscribe event whose payload is a ProjectUIWrapper model.
 */
using This.Events;

namespace DrameDor.Events
{
    public class ProjectSelectedEvent : PubSubEvent<Models.ProjectUIWrapper>
    {
    }
}
