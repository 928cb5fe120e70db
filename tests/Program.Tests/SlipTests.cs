using System.Collections.Generic;
using System.Linq;
using DrameDor.Models;
using Xunit;

namespace Program.Tests
{
	/// <summary>
	/// Slips in DrameDor's jobs that show without WPF.
	/// </summary>
	public class SlipTests
	{
		[Fact]
		public void RescanKeepsDevicesThatAreStillConnected()
		{
			// HardwareService's rescan takes the difference of the cached and the scanned lists.
			var cached = new List<IHardwareDevice> { new MicrophoneInfo("Mic", "mic-1"), new AudioDeviceInfo("Speakers", "out-1") };
			var scanned = new List<IHardwareDevice> { new MicrophoneInfo("Mic", "mic-1"), new AudioDeviceInfo("Speakers", "out-1"), new MicrophoneInfo("Headset", "mic-2") };
			Assert.Equal(new[] { "mic-2" }, scanned.Except(cached).Select(d => d.Id));
			Assert.Empty(cached.Except(scanned));
		}

		[Fact]
		public void NoDevicePlaceholdersGiveNoCaptureSource()
		{
			Assert.Equal(0, MicrophoneInfo.GetErrorDevice().Info.enable);
			Assert.Equal(0, AudioDeviceInfo.GetErrorDevice().Info.enable);
		}
	}
}
