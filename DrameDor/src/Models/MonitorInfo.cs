/*
 * Describes each attached display through Win32. EnumDisplayMonitors calls OnMonitorEnumerated
 * once per monitor, and that callback queries GetMonitorInfo and GetDpiForMonitor. It then appends
 * a MonitorInfo to the static result list, which GetMonitors resets beforehand and copies
 * afterwards. Equality has two forms: Equals(MonitorInfo), object.Equals and GetHashCode use the
 * monitor handle Hmon, while Equals(IHardwareDevice) compares the device-name Id. DisplayName is
 * worked out from Id on first read and cached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using DrameDor.Services;

namespace DrameDor.Models
{
	public class MonitorInfo : IHardwareDevice, IEquatable<IHardwareDevice>
	{
		private string displayName;
		public bool IsPrimary { get; set; }
		public System.Numerics.Vector2 ScreenSize { get; set; }
		public Rect MonitorArea { get; set; }
		public Rect WorkArea { get; set; }
		public string Id { get; set; }
		public IntPtr Hmon { get; set; }

		public string DisplayName
		{
			get
			{
				// Remove any non-standard chars
				if (displayName is null)
				{
					// Letters, digits and whitespace are kept, then the first character is
					// upper-cased and the rest lowered, so an Id of \\.\DISPLAY2 becomes Display2.
					// The error device's "No monitor detected" comes through unchanged. Id must be
					// non-null and keep at least one character after stripping, or the regex or
					// the indexing throws.
					displayName = new Regex(@"[^\sa-zA-Z0-9]").Replace(Id, string.Empty);
					// Convert to title case
					displayName = char.ToUpperInvariant(displayName[0]) + displayName[1..].ToLower();
				}
				return displayName;
			}
		}

		public bool Equals([AllowNull] MonitorInfo other)
		{
			return Hmon == other?.Hmon;
		}

		public override bool Equals(object obj) => Equals(obj as MonitorInfo);
		public override int GetHashCode() => Hmon.GetHashCode();

		// P/Invoke declaration for EnumDisplayMonitors
		
		private delegate bool EnumMonitorsDelegate(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData);

		[DllImport("user32.dll")]
		private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, EnumMonitorsDelegate lpfnEnum, IntPtr dwData);

		// P/Invoke declaration for GetMonitorInfo
		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);

		// P/Invoke declaration for the SHCore.dll method GetDpiForMonitor
		// Requires Windows 8.1 or higher
		[DllImport("Shcore.dll", SetLastError = false)]
		private static extern IntPtr GetDpiForMonitor(
			[In] IntPtr hmonitor, // HMONITOR
			[In] int dpiType, // MONITOR_DPI_TYPE (either MDT_EFFECTIVE_DPI (0) or MDT_ANGULAR_DPI (1) or MDT_RAW_DPI (2))
			out uint dpiX, // UINT* (DPI used by Windows, favor this over dpiY)
			out uint dpiY); //UINT* (matches dpiX)

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal struct MonitorInfoEx
		{
			public int Size;
			public RECT Monitor;
			public RECT WorkArea;
			public uint Flags;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
			public string DeviceName;
		}
		/// <summary>
		/// Length of the fixed character buffer that DeviceName is marshalled into, matching the
		/// Win32 MONITORINFOEX device-name field.
		/// </summary>
		const int CCHDEVICENAME = 32;

		//Result
		private static List<MonitorInfo> result;

		public static List<MonitorInfo> GetMonitors()
		{
			// The list is replaced on each call and filled synchronously by the callback during
			// EnumDisplayMonitors; ToList hands back a separate copy.
			result = new List<MonitorInfo>();
			EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, OnMonitorEnumerated, IntPtr.Zero);
			return result.ToList();
		}

		private static bool OnMonitorEnumerated(IntPtr hMonitor, IntPtr hdcMonitor, ref RECT lprcMonitor, IntPtr dwData)
		{
			MonitorInfoEx mi = new MonitorInfoEx();
			// GetMonitorInfo reads Size to tell which structure it was given. Setting it to the
			// size of MonitorInfoEx makes the call fill DeviceName as well.
			mi.Size = Marshal.SizeOf(mi);
			bool success = GetMonitorInfo(hMonitor, ref mi);
			// A monitor whose query fails is skipped, and the enumeration goes on.
			if (success)
			{
				MonitorInfo info = new MonitorInfo
				{
					ScreenSize = new System.Numerics.Vector2(mi.Monitor.right - mi.Monitor.left, mi.Monitor.bottom - mi.Monitor.top),
					MonitorArea = new Rect(mi.Monitor.left, mi.Monitor.top, mi.Monitor.right - mi.Monitor.left, mi.Monitor.bottom - mi.Monitor.top),
					WorkArea = new Rect(mi.WorkArea.left, mi.WorkArea.top, mi.WorkArea.right - mi.WorkArea.left, mi.WorkArea.bottom - mi.WorkArea.top),
					IsPrimary = mi.Flags != 0,
					Hmon = hMonitor,
					Id = mi.DeviceName,
					Scaling = GetScaling(hMonitor)
				};
				result.Add(info);
			}
			// Returning true asks Windows to continue with the next monitor.
			return true;
		}

		private static double GetScaling(IntPtr monitor)
		{
			_ = GetDpiForMonitor(monitor, 0, out uint dpiX, out uint _); // 0 means effective DPI
			// 96 DPI is the 100% baseline, so an effective DPI of 144 gives a scaling of 1.5. The
			// result code from GetDpiForMonitor is discarded.
			double scalingFactor = dpiX / 96d;
			return scalingFactor;
		}
		public HardwareService.DeviceType Type => HardwareService.DeviceType.Monitor;

		public double Scaling { get; set; }

		public bool IsErrorDevice { get; set; }

		public static MonitorInfo GetErrorDevice()
		{
			// Hmon stays zero, so error devices compare equal to each other through
			// Equals(MonitorInfo).
			return new MonitorInfo { Id = "No monitor detected", IsErrorDevice = true };
		}

		public bool Equals(IHardwareDevice other)
		{
			return Id == other?.Id;
		}
	}
}
