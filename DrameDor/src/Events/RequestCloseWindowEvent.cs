/*
 * Internal publish/subscribe event whose payload is a WPF Window.
 */
using System.Windows;
using This.Events;

namespace DrameDor.Events
{
    class RequestCloseWindowEvent : PubSubEvent<Window>
    {
    }
}
