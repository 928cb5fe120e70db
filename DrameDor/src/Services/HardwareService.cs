/*
 * Keeps lists of connected webcams, monitors, audio outputs and microphones, one selected device
 * per kind, and publishes HardwareChangedEvent for each connect, disconnect and selection. The
 * constructor creates the four collections, starts a WMI device-change watcher and runs a first
 * full scan. Each matching device-change event reruns InitAllDevices, which compares fresh device
 * lists with the cached collections. When a kind has no devices, a placeholder error device is
 * added and selected, and a failure notification is raised. The selected-device fields are shared
 * between the public properties and InitDevices, which writes them by ref.
 */
using Newtonsoft.Json;

using Serilog;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;

using This.Events;

using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Models;
using DrameDor.Services.DispatcherInterface;
using DrameDor.Utils;

namespace DrameDor.Services
{
	public class HardwareService : IDisposable
	{
		private readonly IConfigService config;

		private readonly INotificationService notifications;

		private readonly IEventAggregator events;

		private readonly IDispatcherWrapper dispatcher;

		private readonly ILogger logger;

		/// <summary>
		/// Re-entrancy flag for OnHardwareChanged; while a rescan runs, further change events are
		/// dropped, not queued.
		/// </summary>
		private bool updating;

		/// <summary>
		/// Chooses how InitDevices works: false means clear and refill; true means diff against the
		/// cached lists.
		/// </summary>
		private bool firstInitDone;

		private IHardwareDevice selectedMonitor;

		private IHardwareDevice selectedWebcam;

		private IHardwareDevice selectedMicrophone;

		private IHardwareDevice selectedAudioDevice;

		private ManagementEventWatcher watcher;

		/// <summary>
		/// Holds the shown "no webcam" notification so later scans can check whether it is still
		/// current and remove it.
		/// </summary>
		private Notification webcamNotification;
		/// <summary>
		/// Selected is also published with a null device when a selection is dropped.
		/// </summary>
		public enum DeviceEventType
		{
			Connected,
			Disconnected,
			Selected,
		}
		public enum DeviceType
		{
			Camera,

			Microphone,

			Monitor,

			Audio,
		}
		/// <summary>
		/// Later scans change these through the dispatcher helpers, so bound views can observe
		/// additions and removals.
		/// </summary>
		public ObservableCollection<IHardwareDevice> ConnectedMonitors { get; set; }

		public ObservableCollection<IHardwareDevice> ConnectedAudioDevices { get; set; }

		public ObservableCollection<IHardwareDevice> ConnectedMicrophones { get; set; }

		public ObservableCollection<IHardwareDevice> ConnectedWebcams { get; set; }
		public HardwareService(IConfigService configService, INotificationService notificationService, IEventAggregator eventAggregator, IDispatcherWrapper dispatcher, ILogger logger)
		{
			config = configService;
			notifications = notificationService;
			events = eventAggregator;
			this.dispatcher = dispatcher;
			this.logger = logger;
			ConnectedMonitors = new ObservableCollection<IHardwareDevice>();
			ConnectedWebcams = new ObservableCollection<IHardwareDevice>();
			ConnectedAudioDevices = new ObservableCollection<IHardwareDevice>();
			ConnectedMicrophones = new ObservableCollection<IHardwareDevice>();
			// The collections must exist before the watcher starts, because its handler rescans
			// into them.
			StartDeviceWatcher();
			InitAllDevices();
		}
		/// <summary>
		/// Assigning null or an error device still publishes Selected but leaves the saved config
		/// value unchanged.
		/// </summary>
		public MonitorInfo SelectedMonitor
		{
			get => selectedMonitor as MonitorInfo;
			internal set
			{
				selectedMonitor = value;
				if (value?.IsErrorDevice == false)
				{
					config.Set(ConfigKeys.SelectedMonitor, value.Id);
				}

				events.GetEvent<HardwareChangedEvent>()
					.Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, value));
			}
		}
		public WebcamInfo SelectedWebcam
		{
			get => selectedWebcam as WebcamInfo;
			set
			{
				selectedWebcam = value;
				if (value?.IsErrorDevice == false)
				{
					config.Set(ConfigKeys.SelectedCamera, value.Id);
				}

				events.GetEvent<HardwareChangedEvent>()
					.Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, value));
			}
		}
		public MicrophoneInfo SelectedMicrophone
		{
			get => selectedMicrophone as MicrophoneInfo;
			// Unlike the webcam and monitor setters, this one persists whenever Id is not blank,
			// whether or not the device is an error device.
			set
			{
				selectedMicrophone = value;
				if (!string.IsNullOrWhiteSpace(value?.Id))
				{
					config.Set(ConfigKeys.SelectedMicrophone, value.Id);
				}

				events.GetEvent<HardwareChangedEvent>()
					.Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, value));
			}
		}
		public AudioDeviceInfo SelectedAudioDevice
		{
			get => selectedAudioDevice as AudioDeviceInfo;
			set
			{
				selectedAudioDevice = value;
				if (!string.IsNullOrWhiteSpace(value?.Id))
				{
					config.Set(ConfigKeys.SelectedAudioDevice, value.Id);
				}

				events.GetEvent<HardwareChangedEvent>()
					.Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, value));
			}
		}

		/// <summary>
		/// InitDevices writes the selected fields directly, bypassing the property setters, so a
		/// selection made here is announced but not written back to config.
		/// </summary>
		public void InitAllDevices()
		{
			List<WebcamInfo> cameras = WebcamInfo.GetAllConnectedCameras();
			var cameraNotification = new Notification(NotificationType.Failure, "No webcam detected",
				"Stone did not detect a webcam attached to your machine, this could make recording video highlights difficult. Please check your device settings");
			InitDevices(cameras.Cast<IHardwareDevice>().ToList(), ConnectedWebcams,
				ref selectedWebcam, config.Get<string>(ConfigKeys.SelectedCamera), WebcamInfo.GetErrorDevice(), cameraNotification);
			//Monitor
			List<MonitorInfo> monitors = MonitorInfo.GetMonitors();
			var monitorNotification = new Notification(NotificationType.Failure, "No monitor detected",
				"Stone did not detect a monitor attached to your machine, this could make viewing recorded material difficult. Please check your device settings");
			InitDevices(monitors.Cast<IHardwareDevice>().ToList(), ConnectedMonitors, ref selectedMonitor, config.Get<string>(ConfigKeys.SelectedMonitor), MonitorInfo.GetErrorDevice(), monitorNotification);
			//Audio Device
			List<AudioDeviceInfo> audioDevices = AudioDeviceInfo.GetAllConnectedAudioDevices();
			var audioDevicesNotification = new Notification(
				NotificationType.Failure, "No audio device detected",
				"Stone did not detect an audio device attached to your machine, this could make listening to recorded material difficult. Please check your device settings");
			InitDevices(audioDevices.Cast<IHardwareDevice>().ToList(), ConnectedAudioDevices,
				ref selectedAudioDevice, config.Get<string>(ConfigKeys.SelectedAudioDevice), AudioDeviceInfo.GetErrorDevice(), audioDevicesNotification);
			//Microphone
			List<MicrophoneInfo> microphones = MicrophoneInfo.GetAllConnectedMicrophones();
			var microphoneNotification =
				new Notification(NotificationType.Failure, "No microphone detected",
					"Stone did not detect a microphone attached to your machine, this could make recording voiceovers on highlights difficult. Please check your device settings");
			InitDevices(microphones.Cast<IHardwareDevice>().ToList(), ConnectedMicrophones,
				ref selectedMicrophone, config.Get<string>(ConfigKeys.SelectedMicrophone), MicrophoneInfo.GetErrorDevice(), microphoneNotification);

			// This is set only after all four kinds have had their clear-and-fill pass, so every
			// later call takes the diff path.
			firstInitDone = true;
		}

		private void InitDevices(List<IHardwareDevice> currentDevices, ObservableCollection<IHardwareDevice> cachedDevices,
			ref IHardwareDevice selectedDevice, string defaultString, IHardwareDevice errorDevice, Notification errorNotification)
		{
			if (firstInitDone)
			{
				// ToList takes a snapshot, so the collection can be changed inside the loop;
				// Except compares devices with their own equality.
				foreach (IHardwareDevice device in currentDevices.Except(cachedDevices).ToList())
				{
					cachedDevices.DispatcherAdd(device, dispatcher);
					if (!device.IsErrorDevice)
					{
						events.GetEvent<HardwareChangedEvent>().Publish(
							new HardwareChangedEventArgs(DeviceEventType.Connected, device));
					}

					// A newly connected device whose Id matches the saved one becomes the
					// selection again, for example a webcam that is unplugged and then plugged
					// back in, and is announced like any other selection.
					if (device.Id == defaultString)
					{
						selectedDevice = device;
						events.GetEvent<HardwareChangedEvent>().Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, selectedDevice));
					}
				}

				// A placeholder error device is never in the fresh list, so it is removed here
				// once real devices appear. It is also removed while the kind stays empty, and
				// then added again below. Its removal publishes no Disconnected event.
				foreach (IHardwareDevice device in cachedDevices.Except(currentDevices).ToList())
				{
					cachedDevices.DispatcherRemove(device, dispatcher);
					if (!device.IsErrorDevice)
					{
						events.GetEvent<HardwareChangedEvent>().Publish(
							new HardwareChangedEventArgs(DeviceEventType.Disconnected, device));
					}

					// Example: camera A is selected and unplugged, so the selection becomes null.
					// If another camera B remains, the null check below selects B.
					if (device.Equals(selectedDevice))
					{
						selectedDevice = null;
						events.GetEvent<HardwareChangedEvent>().Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, selectedDevice));
					}
				}
			}
			else
			{
				cachedDevices.Clear();
				cachedDevices.DispatcherAddRange(currentDevices, dispatcher);
				// set default selected
				selectedDevice = cachedDevices.FirstOrDefault(m => m.Id == defaultString);
				events.GetEvent<HardwareChangedEvent>()
					.Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, selectedDevice));
			}

			// Treats a null list the same as an empty one.
			if (currentDevices?.Any() != true)
			{
				// Only the webcam failure is tracked, so it shows once until removed. The other
				// kinds raise their failure notification on every scan that finds none.
				if (errorDevice is WebcamInfo && !notifications.GetCurrentNotifications().Contains(webcamNotification))
				{
					webcamNotification = notifications.Notify(errorNotification);
				}
				else if (!(errorDevice is WebcamInfo))
				{
					notifications.Notify(errorNotification);
				}

				cachedDevices.DispatcherAdd(errorDevice, dispatcher);
			}
			else if (errorDevice is WebcamInfo && notifications.GetCurrentNotifications().Contains(webcamNotification))
			{
				notifications.RemoveNotification(webcamNotification);
				notifications.Notify(new Notification(NotificationType.Success, "Webcam detected",
					"A webcam was plugged in"));
			}

			if (selectedDevice == null)
			{
				// set error device
				selectedDevice = currentDevices.FirstOrDefault() ?? errorDevice;
				events.GetEvent<HardwareChangedEvent>()
					.Publish(new HardwareChangedEventArgs(DeviceEventType.Selected, selectedDevice));
			}
		}
		private void StartDeviceWatcher()
		{
			watcher = new ManagementEventWatcher();
			// Subscribes to WMI device-change events with EventType 2 or 3. The handler narrows
			// these further by event class.
			var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 or EventType = 3");
			watcher.EventArrived += OnHardwareChanged;
			watcher.Query = query;
			watcher.Start();
		}
		private void OnHardwareChanged(object sender, EventArrivedEventArgs e)
		{
			// Events whose class is anything other than the configuration-change subclass are
			// ignored, as are any that arrive during a rescan.
			if (updating || e.NewEvent.ClassPath.ToString() != "Win32_SystemConfigurationChangeEvent")
			{
				return;
			}

			updating = true;
			try
			{
				logger.Debug("Hardware change detected: " + JsonConvert.SerializeObject(e.NewEvent.Properties));
				InitAllDevices();
			}
			catch (Exception ex)
			{
				// Scan failures are logged and not rethrown; the flag is still reset below, so
				// later events are handled.
				logger.Error(ex, "Error updating hardware devices: " + ex.Message);
			}
			updating = false;
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Stopping the watcher ends event delivery before its resources are released.
				watcher.Stop();
				watcher.Dispose();
			}
		}
	}
}
