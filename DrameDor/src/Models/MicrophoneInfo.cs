/*
 * Wraps an audio capture device for recording. GetAllConnectedMicrophones lists the DirectShow
 * audio input devices and makes one instance per device, keyed by its device path. Each
 * constructor then builds a GStreamer source-options handle straight away through GetInfo.
 * GetErrorDevice supplies a placeholder with a null Id, and its handle is only initialised.
 * Equality and hashing go through Id alone, so two instances with the same device path compare
 * equal whatever their names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using DirectShowLib;
using Newtonsoft.Json;
using Windows.Media.Devices;
using DrameDor.Services;

namespace DrameDor.Models
{
	/// <summary>
	/// A wrapper class for a microphone device that exposes the display name and smaple options required for GStreamer to record it
	/// </summary>
	public class MicrophoneInfo : IHardwareDevice, IEquatable<IHardwareDevice>
	{
		public string Id { get; }

		public string DisplayName { get; }

		/// <summary>
		/// GStreamer mic info
		/// </summary>
		public SharpPlayer.SourceOptionsHandle Info { get; private set; }
		public HardwareService.DeviceType Type => HardwareService.DeviceType.Microphone;
		public bool IsErrorDevice { get; set; }

		public MicrophoneInfo(string name, string id, bool isErrorDevice = false)
		{
			Id = id;
			DisplayName = name;
			IsErrorDevice = isErrorDevice;
			Info = GetInfo();
		}

		public static List<MicrophoneInfo> GetAllConnectedMicrophones()
		{
			List<MicrophoneInfo> ret = new List<MicrophoneInfo>();

			// Every failure, COM or otherwise, is swallowed. Callers get only the devices added
			// before the failure, often an empty list, and no exception.
			try
			{
				List<DsDevice> devices = new List<DsDevice>(DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice));

				for (int i = 0; i < devices.Count; i++)
				{
					ret.Add(new MicrophoneInfo(devices[i].Name, devices[i].DevicePath));
				}
			}
			catch (COMException)
			{
			}
			catch { }

			return ret;
		}

		public static string GetSystemDefaultId()
		{
			return MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default);
		}
		public static MicrophoneInfo GetErrorDevice()
		{
			return new MicrophoneInfo("No microphone detected", null, true);
		}

		/// <summary>
		/// Runs from the constructor after IsErrorDevice is set, so the error device's handle stays
		/// unset.
		/// </summary>
		private SharpPlayer.SourceOptionsHandle GetInfo()
		{
			SharpPlayer.SourceOptionsHandle so = new SharpPlayer.SourceOptionsHandle();
			so.init();

			if (IsErrorDevice)
			{
				return so;
			}

			try
			{
				SharpPlayer.SharpIntrface sharpInterface = new SharpPlayer.SharpIntrface();
				// The display name is encoded with the system default code page and read back as
				// UTF-8 before it is handed to the native device query.
				byte[] formatBytes = Encoding.Default.GetBytes(DisplayName);
				string utf8Name = Encoding.UTF8.GetString(formatBytes);
				SharpPlayer.DshowOpt options = new SharpPlayer.DshowOpt
				{
					name = utf8Name,
					type = 1
				};
				SharpPlayer.SharpIntrface.GetDevicesOptions(ref options);
				SharpPlayer.DshowDeviceInfo deviceInfo = JsonConvert.DeserializeObject<SharpPlayer.DshowDeviceInfo>(options.jsonAnsver);

				// These fields are filled only if every earlier step in the try succeeds; on any
				// exception the handle keeps just what init set. The capture settings are fixed at
				// 44.1 kHz, two channels and 16-bit samples, whatever the device reports.
				so.name = DisplayName;
				so.format = "dshow";
				so.sourceID = 0;
				so.enable = 1;
				so.sampleRate = 44100;
				so.channels = 2;
				so.sampleSize = 16;
				so.type = 1;
				so.timeDelay = 0;
			}
			catch { }
			return so;
		}

		public bool Equals(IHardwareDevice other)
		{
			return Id == other?.Id;
		}

		/// <summary>
		/// A null Id, as on the error device, hashes to 0.
		/// </summary>
		public override int GetHashCode() => Id?.GetHashCode() ?? 0;
	}
}
