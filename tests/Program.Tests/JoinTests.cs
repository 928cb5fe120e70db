using System;
using System.IO;
using System.Net;
using DrameDor.Configuration;
using DrameDor.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 004_DrameDor's start and jobs as far as they run without WPF.
    /// </summary>
    public class JoinTests
    {
        [Fact]
        public void FilesTheJobsReadShipBesideTheProgram()
        {
            // ConfigService copies appsettings.json from the program's folder and reads it as a JObject.
            var folder = Path.GetDirectoryName(typeof(ConfigKeys).Assembly.Location);
            var json = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(Path.Combine(folder, "appsettings.json")));

            // A lower version would make every start replace the user's settings with this file.
            Assert.Equal(ConfigService.ConfigVersion, json[nameof(ConfigKeys.ConfigVersion)].ToObject<int>());
            // Read without a default: the backend, sign-in and public site, and the connectivity check, all on this machine.
            foreach (var key in new[] { nameof(ConfigKeys.StoneApiUrl), nameof(ConfigKeys.AuthUrl), nameof(ConfigKeys.Website) })
            {
                Assert.True(new Uri(json[key].ToObject<string>()).IsLoopback, key);
            }
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(json["ConnectivityCheckAddress"].ToObject<string>())));
            // The capture rates divide the chunk lengths and undercrank ratios.
            foreach (var key in new[] { nameof(ConfigKeys.WorkModeCaptureFramesPerSecond), nameof(ConfigKeys.WorkModePlaybackFramesPerSecond), nameof(ConfigKeys.TalkModeCaptureFramesPerSecond) })
            {
                Assert.True(json[key].ToObject<float>() > 0, key);
            }
            foreach (var key in new[] { nameof(ConfigKeys.ProcessingPath), nameof(ConfigKeys.AppId), nameof(ConfigKeys.RecordSystemAudio),
                nameof(ConfigKeys.SelectedCamera), nameof(ConfigKeys.SelectedMonitor), nameof(ConfigKeys.SelectedMicrophone), nameof(ConfigKeys.SelectedAudioDevice) })
            {
                Assert.True(json.ContainsKey(key), key);
            }

            // The terms screen copies the terms from here; the audio import and the default logo read these images.
            Assert.StartsWith("{\\rtf", File.ReadAllText(Path.Combine(folder, "TermsAndConditions.Rtf")));
            Assert.True(File.Exists(Path.Combine(folder, "Images", "ExternalAudioBackground.png")));
            Assert.True(File.Exists(Path.Combine(folder, "Images", "logo-highres.png")));
        }
    }
}
