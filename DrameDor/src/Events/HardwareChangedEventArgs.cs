/*
 * Event arguments pairing a hardware service event type with the device it concerns. Both are
 * read-only and set in the constructor.
 */
using System;
using DrameDor.Models;
using DrameDor.Services;

namespace DrameDor.Events
{
    public class HardwareChangedEventArgs
        : EventArgs
    {
        public HardwareService.DeviceEventType EventType { get; }
        public IHardwareDevice Device { get; }

        public HardwareChangedEventArgs(HardwareService.DeviceEventType eventType, IHardwareDevice device)
        {
            EventType = eventType;
            Device = device;
        }
    }
}
