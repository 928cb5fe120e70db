/*
 * Publish/subscribe event whose payload is a WPF keyboard Key value.
 */
using System.Windows.Input;
using This.Events;

namespace DrameDor.Events
{
    public class KeyDownEvent : PubSubEvent<Key>
    {
    }
}
