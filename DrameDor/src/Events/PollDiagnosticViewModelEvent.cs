/*
 * Publish/subscribe event with an object payload, possibly null.
 */
using This.Events;

namespace DrameDor.Events
{
    public class PollDiagnosticViewModelEvent : PubSubEvent<object>
    {

    }
}
