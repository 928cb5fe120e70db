using System;
using DrameDor.Services;

namespace DrameDor.Models
{
    /// <summary>
    /// A generic interface for hardware devices
    /// </summary>
    public interface IHardwareDevice : IEquatable<IHardwareDevice>
    {
        string Id { get; }
        string DisplayName { get; }

        /// <summary>
        /// Device kind comes from HardwareService, so a device is compared and listed within its
        /// type.
        /// </summary>
        HardwareService.DeviceType Type { get; }

        // Indicates whether this represents an error
        // configured value, versus a real device
        bool IsErrorDevice { get; set; }
    }
}
