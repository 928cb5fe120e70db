/*
 * Tests SharedFunctions' media, file, string, hashing, progress, error, geolocation and telemetry
 * helpers, using real ffmpeg runs and in-process fakes. Each test instance gets a fresh temp
 * folder, which Dispose removes, and MakeClip fills it with the silent 2 s clip most media tests
 * start from. Answer serves as both the HTTP client factory and its handler: it records each
 * requested URI and returns a set status and body. RecordingChannel captures telemetry items
 * instead of sending them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Logging.Abstractions;
using SharedFunctions;
using SharedFunctions.Tracking;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// SharedFunctions. VideoUtils runs the machine's ffmpeg, which the test project links as
    /// ffmpeg.exe/ffprobe.exe into its output folder; the media are made by ffmpeg here.
    /// </summary>
    public class SharedFunctionsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder and never
        /// sees another test's files.
        /// </summary>
        private readonly DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sf-" + Guid.NewGuid()));

        public void Dispose() => dir.Delete(true);

        /// <summary>
        /// A 2 s, 160x120, 10 fps test pattern with no audio track; -y overwrites an earlier file
        /// of the same name.
        /// </summary>
        private async Task<string> MakeClip(string name = "clip.mp4")
        {
            string path = Path.Combine(dir.FullName, name);
            await VideoUtils.RunFfmpeg($@"-f lavfi -i testsrc=size=160x120:rate=10:duration=2 -pix_fmt yuv420p -y ""{path}""", 30000);
            return path;
        }

        /// <summary>
        /// The arguments are ffprobe options. With csv=p=0 the answer is bare comma-separated
        /// values such as mjpeg,160,120.
        /// </summary>
        private static Task<string> Probe(string path, string entries) =>
            VideoUtils.RunFfmpeg($@"-v error -select_streams v:0 -show_entries {entries} -of csv=p=0 ""{path}""", 30000, true);

        [Fact]
        public async Task ProbesDurationBitrateAndAudio()
        {
            string clip = await MakeClip();

            Assert.Equal(2.0, (await VideoUtils.GetVideoDuration(clip)).TotalSeconds, 1);
            Assert.True(await VideoUtils.GetVideoBitrate(clip) > 0);
            Assert.False(await VideoUtils.FileHasAudio(clip));
        }

        [Fact]
        public async Task ReprocessSoundAddsSilenceThenResyncsKeepingTheLength()
        {
            string clip = await MakeClip();

            // The first pass adds an audio track to the silent clip, and the second pass finds
            // that track and processes it again. Neither pass changes the length, checked to the
            // nearest second.
            await VideoUtils.ReprocessSound(clip);
            Assert.True(await VideoUtils.FileHasAudio(clip));
            Assert.Equal(2.0, (await VideoUtils.GetVideoDuration(clip)).TotalSeconds, 0);

            await VideoUtils.ReprocessSound(clip);
            Assert.True(await VideoUtils.FileHasAudio(clip));
            Assert.Equal(2.0, (await VideoUtils.GetVideoDuration(clip)).TotalSeconds, 0);
        }

        [Fact]
        public async Task FirstFrameAndCentredCrop()
        {
            string clip = await MakeClip();
            string jpg = Path.Combine(dir.FullName, "first.jpg");

            await VideoUtils.GetFirstFrameAsJpg(clip, jpg);
            // The extracted frame keeps the source size and is written as a JPEG stream.
            Assert.Equal("mjpeg,160,120", (await Probe(jpg, "stream=codec_name,width,height")).Trim());

            await VideoUtils.CropTo(clip, 100, 80, 160, 120);
            Assert.Equal("100,80", (await Probe(clip, "stream=width,height")).Trim());
        }

        [Fact]
        public async Task RunFfmpegReportsProgressFromItsStatusLines()
        {
            // The constructor argument is the expected end value, here the 1000 ms of the 1 s
            // input.
            var progress = new ProgressDetailContainer<int>(1000);

            // -re runs in real time, as an encode does, so speed reads "1.0x" and not 1.05e+03x,
            // which the speed pattern does not take.
            await VideoUtils.RunFfmpeg("-re -f lavfi -i testsrc=size=160x120:rate=10:duration=1 -f null -", false, progress);

            Assert.InRange(progress.LastValue, 500, 1000);
            // Progress comes from ffmpeg's status lines. A reading of 800 against 1000 would be 80
            // percent, which is why PercentDone must equal LastValue / 10.
            Assert.Equal(progress.LastValue / 10.0, progress.PercentDone, 1);
            Assert.EndsWith("x", progress.CurrentSpeed);
        }

        [Fact]
        public async Task MissingFileGivesEmptyAnswersAndNoOverwrite()
        {
            string missing = Path.Combine(dir.FullName, "missing.mp4");

            // A missing file gives a zero duration, a bitrate of -1 and no audio, rather than
            // throwing.
            Assert.Equal(TimeSpan.Zero, await VideoUtils.GetVideoDuration(missing));
            Assert.Equal(-1, await VideoUtils.GetVideoBitrate(missing));
            Assert.False(await VideoUtils.FileHasAudio(missing));
            await VideoUtils.AddSilentAudio(missing);
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public async Task FailedRewriteLeavesTheOriginal()
        {
            // mp4 can't hold ffv1, so ffmpeg fails after creating an empty temp file.
            string clip = Path.Combine(dir.FullName, "clip.mkv");
            // Builds a 1 s ffv1 video with a sine tone, with -shortest stopping at the shorter
            // stream. Its length is kept for comparison after the failed rewrite.
            await VideoUtils.RunFfmpeg($@"-f lavfi -i testsrc=size=160x120:duration=1 -f lavfi -i sine=duration=1 -c:v ffv1 -shortest -y ""{clip}""", 30000);
            long length = new FileInfo(clip).Length;

            await VideoUtils.ReprocessSound(clip);

            Assert.Equal(length, new FileInfo(clip).Length);
        }

        [Fact]
        public async Task FailingRunGivesItsExitCodeButRunFfmpegOnlyEmptyOutput()
        {
            // ffmpeg.exe from the output folder, called directly so its exit code and error text
            // can be seen.
            string ffmpeg = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "ffmpeg.exe");
            var stdErr = new StringWriter();

            // StartProcess returns the exit code and streams standard output and error into the
            // given writers.
            int exitCode = await VideoUtils.StartProcess(ffmpeg, "-no-such-option", null, 30000, new StringWriter(), stdErr);

            Assert.NotEqual(0, exitCode);
            Assert.Contains("no-such-option", stdErr.ToString());
            // The same bad option through RunFfmpeg yields only an empty string and no exit code.
            Assert.Equal("", await VideoUtils.RunFfmpeg("-no-such-option", 30000));
        }

        [Fact]
        public async Task RunFfmpegGivesUpAtTheTimeout()
        {
            var watch = Stopwatch.StartNew();

            // -re reads in real time, so this run would last 3 s, writing its progress as it goes.
            string progress = Path.Combine(dir.FullName, "progress.txt");
            // A 300 ms timeout on a run of about 3 s, with progress written to a file every 0.1 s.
            string output = await VideoUtils.RunFfmpeg($@"-re -f lavfi -i testsrc=duration=3 -progress ""{progress}"" -stats_period 0.1 -f null -", 300);

            Assert.Equal("", output);
            Assert.True(watch.ElapsedMilliseconds < 2500);
            await Task.Delay(300);
            // After a pause the progress file is measured twice, 500 ms apart. An unchanged length
            // shows the ffmpeg process itself stopped, not just the wait for it.
            long length = new FileInfo(progress).Length;
            await Task.Delay(500);
            Assert.Equal(length, new FileInfo(progress).Length);
        }

        [Fact]
        public async Task ClearDirectoryDeletesByExtensionOrEverything()
        {
            File.WriteAllText(Path.Combine(dir.FullName, "a.mp4"), "");
            File.WriteAllText(Path.Combine(dir.FullName, "b.txt"), "");
            Directory.CreateDirectory(Path.Combine(dir.FullName, "sub"));
            File.WriteAllText(Path.Combine(dir.FullName, "sub", "c.mp4"), "");

            await FileUtils.ClearDirectory(dir, ".mp4");
            // With an extension, only matching files at the top level are deleted: the .txt stays,
            // and so does the .mp4 in sub.
            Assert.Equal(new[] { "b.txt" }, dir.GetFiles().Select(f => f.Name));
            Assert.True(File.Exists(Path.Combine(dir.FullName, "sub", "c.mp4")));

            // Without an extension every file and folder is removed, and a missing directory is
            // not an error.
            await FileUtils.ClearDirectory(dir);
            Assert.Empty(dir.GetFileSystemInfos());

            await FileUtils.ClearDirectory(new DirectoryInfo(Path.Combine(dir.FullName, "gone")));
        }

        [Fact]
        public void GetNextNumberFollowsTheLargestTrailingNumber()
        {
            // The largest trailing number, 9, gives 10; a name with no trailing number adds
            // nothing, and with none at all the count starts at 1.
            Assert.Equal("10", StringUtils.GetNextNumber("Session 2", "Session 9", "Test"));
            Assert.Equal("1", StringUtils.GetNextNumber("Test"));
        }

        [Fact]
        public void PasswordHashVerifiesOnlyTheSamePassword()
        {
            string hash = PasswordHash.HashPassword("secret");

            Assert.True(PasswordHash.VerifyHashedPassword(hash, "secret"));
            Assert.False(PasswordHash.VerifyHashedPassword(hash, "Secret"));
            Assert.False(PasswordHash.VerifyHashedPassword(null, "secret"));
            // A null hash, and a hash that decodes to only ten bytes, both give false instead of
            // throwing.
            Assert.False(PasswordHash.VerifyHashedPassword(Convert.ToBase64String(new byte[10]), "secret"));
        }

        [Fact]
        public async Task ProgressContainerRaisesProgressChangedWithTruncatedPercent()
        {
            var progress = new ProgressDetailContainer<int> { ExpectedEndValue = 100 };
            var changed = new TaskCompletionSource<ProgressChangedEventArgs>();
            progress.ProgressChanged += (s, e) => changed.TrySetResult(e);

            // 42.9 becomes a ProgressPercentage of 42, so the percent is truncated, not rounded.
            progress.PercentDone = 42.9;
            progress.Report(43);

            // The event is awaited rather than checked right after Report, since it may be raised
            // later; the reported value comes through as UserState.
            var args = await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(42, args.ProgressPercentage);
            Assert.Equal(43, args.UserState);
            Assert.Equal(43, progress.LastValue);
        }

        [Fact]
        public async Task OutsourceExceptionSwallowsFailuresAsDefault()
        {
            // Results pass through unchanged, and a thrown exception becomes the type's default:
            // null for string, and 0 for int, including from the async two-argument form.
            Assert.Equal(5, ExceptionUtils.OutsourceException(() => 5));
            Assert.Null(ExceptionUtils.OutsourceException<string>(() => throw new InvalidOperationException()));
            Assert.Equal(0, await ExceptionUtils.OutsourceException<int, int, int>(async (a, b) => { await Task.Yield(); throw new Exception(); }, 1, 2));
            // The messages of the exception chain are joined outer first, with no separator.
            Assert.Equal("OuterInner", new Exception("Outer", new Exception("Inner")).GetaAllMessages());
        }

        private class Answer : HttpMessageHandler, IHttpClientFactory
        {
            public readonly List<Uri> Asked = new List<Uri>();
            public HttpStatusCode Status = HttpStatusCode.OK;
            public string Body;

            /// <summary>
            /// Passing false keeps the handler undisposed when a client is disposed, so one Answer
            /// can serve many clients.
            /// </summary>
            public HttpClient CreateClient(string name) => new HttpClient(this, false);

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Asked.Add(request.RequestUri);
                return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(Body ?? "") });
            }
        }

        [Fact]
        public async Task GeolocationParsesGeoPluginAndCachesByIp()
        {
            // geoPlugin's decimal points, read on a machine whose culture writes a decimal comma.
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, a culture-sensitive parse would read "52.5" as 525, so passing shows
            // the latitude is parsed independently of the culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Latitude arrives as a string and inEU as 1, and the service turns them into 52.5
                // and true.
                var answer = new Answer { Body = @"{""geoplugin_status"":200,""geoplugin_city"":""Berlin"",""geoplugin_countryCode"":""DE"",""geoplugin_inEU"":1,""geoplugin_latitude"":""52.5""}" };
                var service = new GeolocationService(answer, NullLogger<GeolocationService>.Instance);

                var location = await service.GetLocation(IPAddress.Parse("192.0.2.1"));
                Assert.Equal(("Berlin", "DE", true, 52.5), (location.City, location.CountryCode, location.InEU, location.Latitude));
                Assert.Equal("http://www.geoplugin.net/json.gp?ip=192.0.2.1", answer.Asked.Single().ToString());

                // A second lookup of the same IP returns the cached object without another
                // request.
                Assert.Same(location, await service.GetLocation(IPAddress.Parse("192.0.2.1")));
                Assert.Single(answer.Asked);
            }
            finally
            {
                // Restores the culture even when an assertion fails, so later tests run under the
                // machine's own culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task GeolocationFailuresGiveNullAndAreNotCached()
        {
            var answer = new Answer { Body = @"{""geoplugin_status"":404}" };
            var service = new GeolocationService(answer, NullLogger<GeolocationService>.Instance);
            var ip = IPAddress.Parse("192.0.2.2");

            // A 404 status inside a 200 response gives null, and so does an HTTP 500; the two
            // requests counted below show neither failure was cached.
            Assert.Null(await service.GetLocation(ip));
            answer.Status = HttpStatusCode.InternalServerError;
            Assert.Null(await service.GetLocation(ip));
            Assert.Equal(2, answer.Asked.Count);
        }

        private class RecordingChannel : ITelemetryChannel
        {
            public readonly List<ITelemetry> Sent = new List<ITelemetry>();
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; }
            public void Send(ITelemetry item) => Sent.Add(item);
            public void Flush() { }
            public void Dispose() { }
        }

        [Fact]
        public async Task TrackAsyncSendsASanitisedEventWithUserSessionAndPlace()
        {
            var channel = new RecordingChannel();
            // The client needs a well-formed connection string, and the recording channel takes
            // the place of the real transport.
            var configuration = new TelemetryConfiguration { ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000001", TelemetryChannel = channel };
            var provider = new AppInsightsAnalyticsProvider(new TelemetryClient(configuration), NullLogger<AppInsightsAnalyticsProvider>.Instance);

            // The angle brackets in the event name are expected to be stripped, and TrackAsync
            // reports true for the send.
            Assert.True(await provider.TrackAsync(new Dictionary<string, string> { ["EventName"] = "Signed <up>" }, "user1", "session1", countryCode: "DE", city: "Berlin"));

            var sent = Assert.IsType<EventTelemetry>(Assert.Single(channel.Sent));
            Assert.Equal("Signed up", sent.Name);
            Assert.Equal(("user1", "session1"), (sent.Context.User.Id, sent.Context.Session.Id));
            // Country code and city travel as custom properties, while user and session go in the
            // telemetry context.
            Assert.Equal(("DE", "Berlin"), (sent.Properties["countryCode"], sent.Properties["city"]));
        }
    }
}
