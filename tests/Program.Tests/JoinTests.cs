using System;
using System.IO;
using System.Linq;
using System.Net;
using DrameDor.Configuration;
using DrameDor.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// DrameDor's start and jobs as far as they run without WPF.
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
            // Every key the code reads is shipped (LocalStoneApiUrl and AllowOfflineMode are read nowhere): a missing one
            // is written back on its first read, a null default as the text "null", which no later read parses.
            foreach (var key in Enum.GetValues<ConfigKeys>().Except(new[] { ConfigKeys.LocalStoneApiUrl, ConfigKeys.AllowOfflineMode }))
            {
                Assert.True(json.ContainsKey(key.ToString()), key.ToString());
            }
            // Read back as the code's defaults: no position or folder saved, so the record window and the cache choose their own.
            foreach (var key in new[] { ConfigKeys.WebcamXPos, ConfigKeys.WebcamYPos, ConfigKeys.RecordControlsXPos, ConfigKeys.RecordControlsYPos })
            {
                Assert.Null(json[key.ToString()].ToObject<double?>());
            }
            Assert.Null(json[nameof(ConfigKeys.LocalSaveDirectory)].ToObject<string>());
            Assert.Null(json[nameof(ConfigKeys.LocalChangesDirectory)].ToObject<string>());
            Assert.False(json[nameof(ConfigKeys.DeleteFilesOnExit)].ToObject<bool>());
            Assert.Equal(100d, json[nameof(ConfigKeys.PlaybackAudioVolume)].ToObject<double>());

            // The terms screen copies the terms from here; the audio import and the default logo read these images, link
            // icons and session posters fall back to the blank ones, and the sign-in view plays the animation.
            Assert.StartsWith("{\\rtf", File.ReadAllText(Path.Combine(folder, "TermsAndConditions.Rtf")));
            foreach (var file in new[] { "Images/ExternalAudioBackground.png", "Images/logo-highres.png", "Images/EditIcon.png",
                "Images/projectView/fakeScreen1@4x.png", "Resources/fossilanim5.m4v" })
            {
                Assert.True(File.Exists(Path.Combine(folder, file)), file);
            }
        }
    }
}
