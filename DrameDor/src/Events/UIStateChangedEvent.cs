/*
 * Internal publish/subscribe event whose payload is a UIStateManager instance.
 */
using This.Events;
using DrameDor.UIStateMachine;

namespace DrameDor.Events
{
    class UIStateChangedEvent : PubSubEvent<UIStateManager>
    {
    }
}
