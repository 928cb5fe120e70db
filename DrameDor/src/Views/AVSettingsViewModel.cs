/*
 * Backs the audio/video settings part. It exposes the hardware service's device collections and
 * passes each selection straight through to that service, so the selections live there and not in
 * this view model. While the part is active it subscribes to HardwareChangedEvent and re-raises
 * the selection properties when devices change, and it disposes that subscription on deactivation.
 * Changing the webcam also publishes WebcamSelectionChangedEvent. The system-audio switch is
 * stored in config and asks for confirmation only when it is being turned on.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

using DrameDor.Events;
using DrameDor.Configuration;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Services;
using DrameDor.Models;
using DrameDor.Controls.Dialogs.DialogService;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.AVSettings, RegionKeys.SettingsViewContentRegion, typeof(AVSettingsView))]
    public class AVSettingsViewModel : ViewModelBase
    {
        private readonly HardwareService hardware;
        private readonly IConfigService config;
        private readonly IEventAggregator events;
        /// <summary>
        /// Created in OnActivate and disposed in OnDeactivate; OnDeactivate relies on OnActivate
        /// having run first, because the list is null until then.
        /// </summary>
        private List<SubscriptionToken> subscriptions;
        /// <summary>
        /// The webcam that was selected when the part was activated, later replaced by
        /// OnDeviceChange; it is compared by Id when a webcam selection event arrives.
        /// </summary>
        private WebcamInfo previousWebcam;

        #region Hardware Properties

        public ObservableCollection<IHardwareDevice> ConnectedMonitors => this.hardware.ConnectedMonitors;
        public ObservableCollection<IHardwareDevice> ConnectedAudioDevices => this.hardware.ConnectedAudioDevices;
        public ObservableCollection<IHardwareDevice> ConnectedMicrophones => this.hardware.ConnectedMicrophones;
        public ObservableCollection<IHardwareDevice> ConnectedWebcams => this.hardware.ConnectedWebcams;

        public AVSettingsViewModel(HardwareService hardwareService, IConfigService configService, IEventAggregator eventAggregator)
        {
            this.hardware = hardwareService;
            this.config = configService;
            this.events = eventAggregator;
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

#pragma warning disable IDE0004 // Remove Unnecessary Cast
            subscriptions = new List<SubscriptionToken>()
            {
                events.GetEvent<HardwareChangedEvent>().Subscribe(OnDeviceChange),
            };
#pragma warning restore IDE0004 // Remove Unnecessary Cast

            // This is read before the default selection below is applied.
            previousWebcam = hardware.SelectedWebcam;

            // Select the first connected webcam if there are connected webcams and none is selected yet
            if (ConnectedWebcams.Any() && this.SelectedWebcam == null)
            {
                // Going through the setter both stores the webcam in the hardware service and
                // publishes WebcamSelectionChangedEvent.
                SelectedWebcam = (WebcamInfo)ConnectedWebcams.First();
            }

            // Raised even when nothing was changed, so the view re-reads the service's current
            // webcam.
            RaisePropertyChanged("SelectedWebcam");
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);
            subscriptions.ForEach(s => s.Dispose());
        }

        #endregion
        #region Selection

        public MonitorInfo SelectedMonitor
        {
            get { return hardware.SelectedMonitor; }
            set
            {
                hardware.SelectedMonitor = value;
                RaisePropertyChanged("SelectedMonitor");
            }
        }

        public WebcamInfo SelectedWebcam
        {
            get { return hardware.SelectedWebcam; }
            set
            {
                hardware.SelectedWebcam = value;
                RaisePropertyChanged("SelectedWebcam");
                events.GetEvent<WebcamSelectionChangedEvent>().Publish(value);
            }
        }

        public MicrophoneInfo SelectedMicrophone
        {
            get { return hardware.SelectedMicrophone; }
            set
            {
                hardware.SelectedMicrophone = value;
                RaisePropertyChanged("SelectedMicrophone");
            }
        }

        public AudioDeviceInfo SelectedAudioDevice
        {
            get { return hardware.SelectedAudioDevice; }
            set
            {
                hardware.SelectedAudioDevice = value;
                RaisePropertyChanged("SelectedAudioDevice");
            }
        }

        public bool IsSystemAudioEnabled
        {
            // Unlike the device selections, this value is kept in config, with false passed as the
            // fallback.
            get { return config.Get(ConfigKeys.RecordSystemAudio, false); }
            set
            {
                // Only show the confirmation dialog if the user is trying to enable sys audio
                if (value == true)
                {
                    DialogResult result = DialogService.OpenDialog("Warning",
                    "Audio/Video synchronisation for captured audio is unlikely to match perfectly. In addition if you are not using headphones there may be an echo through your microphone",
                    new DialogResult[] { DialogResult.Ok, DialogResult.Cancel });

                    if (result == DialogResult.Cancel)
                    {
                        // Cancelling leaves config unchanged, but the bound control has already
                        // flipped, so raising the change makes it re-read the stored value.
                        RaisePropertyChanged("IsSystemAudioEnabled");
                        return;
                    }
                }
                
                // Turning the option off is written straight through, with no dialog.
                config.Set(ConfigKeys.RecordSystemAudio, value);
            }
        }

        private void OnDeviceChange(HardwareChangedEventArgs e)
        {
            // A webcam Selected event only refreshes previousWebcam when its Id differs, and then
            // from the service's current selection, not from the event's device. Every other
            // device event, including selections of non-webcam devices, re-raises all four
            // selection properties.
            if ((e.EventType == HardwareService.DeviceEventType.Selected) && (e.Device is WebcamInfo webcam))
            {
                if (!webcam.Id.Equals(this.previousWebcam.Id))
                {
                    this.previousWebcam = this.SelectedWebcam;
                }
            }
            else
            {
                RaisePropertyChanged("SelectedMonitor", "SelectedWebcam", "SelectedMicrophone",
                "SelectedAudioDevice");
            }
        }

        #endregion
    }
}
