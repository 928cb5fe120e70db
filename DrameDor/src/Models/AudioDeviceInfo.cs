/*
 * Describes audio hardware for the recorder. GetAllConnectedAudioDevices queries WMI's
 * Win32_SoundDevice class and builds one instance per result from its Caption and DeviceId, while
 * GetErrorDevice supplies a placeholder with a null Id. Each constructor call builds a
 * SourceOptionsHandle for the device straight away, and equality and hashing both rest on Id
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Management;
using SharpPlayer;
using DrameDor.Services;

namespace DrameDor.Models
{
    public class AudioDeviceInfo: IHardwareDevice, IEquatable<IHardwareDevice>
    {
        public string Id { get; }
        public string DisplayName { get; }
        public SourceOptionsHandle Info { get; }
        public HardwareService.DeviceType Type => HardwareService.DeviceType.Audio;
        public bool IsErrorDevice { get; set; }

        public AudioDeviceInfo(string name, string id, bool isErrorDevice = false)
        {
            DisplayName = name;
            Id = id;
            // Set before the handle is built, so GetInfo leaves the error device's handle unset.
            IsErrorDevice = isErrorDevice;
            Info = GetInfo();
        }

        public static List<AudioDeviceInfo> GetAllConnectedAudioDevices()
        {
            var devices = new List<AudioDeviceInfo>();

            var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SoundDevice");
            foreach (var device in searcher.Get())
            {
                // Calling ToString on a missing or null property value throws, which ends the
                // whole enumeration.
                devices.Add(new AudioDeviceInfo(device["Caption"].ToString(), device["DeviceId"].ToString()));
            }
            return devices;
        }

        public static AudioDeviceInfo GetErrorDevice()
        {
            return new AudioDeviceInfo("No audio device detected", null, true);
        }

        private SourceOptionsHandle GetInfo()
        {
            var opt = new SourceOptionsHandle();
            opt.init();
            // The error device gets a handle that is only initialised, with no format, source or
            // enable flag set.
            if (IsErrorDevice)
            {
                return opt;
            }

            try
            {
                opt.format = "loopback";
                opt.sourceID = 2;
                opt.enable = 1;
            }
            catch
            {
            }

            return opt;
        }

        public bool Equals(IHardwareDevice other)
        {
            // Two error devices compare equal because both Ids are null; a null other is also
            // equal to a device whose Id is null.
            return Id == other?.Id;
        }

        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    }
}
