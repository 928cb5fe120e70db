/*
 * Describes a DirectShow video capture device for the hardware service. On construction, it
 * queries the native player interface for the device's options and builds a default source
 * configuration from them. GetAllConnectedCameras lists the connected video inputs, GetErrorDevice
 * builds a placeholder entry, and equality compares device ids only.
 */
using DirectShowLib;
using Newtonsoft.Json;
using SharpPlayer;
using System;
using System.Collections.Generic;
using System.Linq;
using DrameDor.Services;

namespace DrameDor.Models
{
    public class WebcamInfo
        : IHardwareDevice, IEquatable<IHardwareDevice>
    {
        public int Index { get; set; }
        public string DisplayName { get; }
        public string Id { get; }
        public string DeviceStatus { get; set; }
        public HardwareService.DeviceType Type => HardwareService.DeviceType.Camera;

        public bool IsErrorDevice { get; set; }

        public SourceOptionsHandle Info { get; set; }

        public WebcamInfo(int index, string name, string deviceId, string status, bool isErrorDevice = false)
        {
            Index = index;
            DisplayName = name;
            Id = deviceId;
            DeviceStatus = status;
            IsErrorDevice = isErrorDevice;
            // DisplayName and IsErrorDevice must be assigned before this call because GetInfo
            // reads them. Changing them later does not rebuild Info.
            Info = GetInfo();
        }

        public bool Equals(WebcamInfo other)
        {
            return Id == other?.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WebcamInfo);
        }
        public override int GetHashCode()
        {
            return Id?.GetHashCode() ?? 0;
        }

        public static List<WebcamInfo> GetAllConnectedCameras()
        {
            var webcams = new List<WebcamInfo>();
            DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
            foreach (DsDevice d in devices)
            {
                // Every camera gets index 0 and an empty status, and its device path becomes the
                // id used for equality.
                webcams.Add(new WebcamInfo(0, d.Name, d.DevicePath, "", false));
            }
            return webcams;
        }
        public static WebcamInfo GetErrorDevice()
        {
            return new WebcamInfo(0, "No webcam detected", "Webcam Error", null, true);
        }

        private SourceOptionsHandle GetInfo()
        {
            // The handle is initialised first, so the error device, an empty answer and a caught
            // exception all still return a usable default.
            SourceOptionsHandle opts = new SourceOptionsHandle();
            opts.init();

            if (IsErrorDevice)
            {
                return opts;
            }

            try
            {
                var intrface = new SharpIntrface();
                var jScn = new DshowOpt
                {
                    name = DisplayName,
                    type = 0
                };
                SharpIntrface.GetDevicesOptions(ref jScn);

                if (string.IsNullOrWhiteSpace(jScn.jsonAnsver))
                {
                    return opts;
                }
                DshowDeviceInfo jsN = JsonConvert.DeserializeObject<DshowDeviceInfo>(jScn.jsonAnsver);

                opts.sourceID = 0;
                opts.enable = 1;
                opts.type = 0;
                opts.name = DisplayName;
                opts.format = "dshow";
                opts.bufferSize = 10000000;
                FormatNames fmt;

                // Coded formats take priority and set the codec; otherwise the first pixel format
                // sets the raw frame format.
                if (jsN.CodedFormats?.Any() == true)
                {
                    fmt = jsN.CodedFormats.FirstOrDefault();
                    opts.codec = fmt.FormatName;
                }
                else
                {
                    fmt = jsN.PixelFormats.FirstOrDefault();
                    opts.frameFormat = fmt.FormatName;
                }

                // The frame rate is capped at 24 but never goes below the format's minimum. Max 30
                // and min 5 gives 24, max 15 gives 15, and min 30 with max 60 gives 30.
                int framerate = Math.Max(Math.Min(24, (int)fmt.max_fps), (int)fmt.min_fps);
                opts.framerate = new AVRational(framerate);

                // 640x480 is preferred when it is listed. Otherwise the first listed size is split
                // on "x", so "1280x720" gives width 1280 and height 720.
                if (fmt.sizes.Contains("640x480"))
                {
                    opts.width = 640;
                    opts.height = 480;
                }
                else
                {
                    var size = fmt.sizes.FirstOrDefault().Split("x");
                    opts.width = int.Parse(size[0], System.Globalization.CultureInfo.InvariantCulture);
                    opts.height = int.Parse(size[1], System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { }
            // If the query or parsing throws part way, for example on an empty size list, the
            // handle comes back with only the fields set before the exception.
            return opts;
        }

        public bool Equals(IHardwareDevice other)
        {
            return this.Id == other?.Id;
        }
    }
}
