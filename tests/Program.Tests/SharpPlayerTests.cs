/*
 * Checks SharpPlayer's managed side of the native recording engine: struct layouts, AVRational's
 * string round trip, JSON persistence of the handle arrays, and parsing of device answers and
 * option objects. It ends with a real three-second desktop capture. That test fills the
 * SourceOptionsHandle and OutOptionHandle arrays, opens them through SharpIntrface, and waits for
 * the state callback to report Stopped before probing the file with ffmpeg.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharedFunctions;
using SharpPlayer;
using Xunit;

namespace Program.Tests
{
    public class SharpPlayerTests
    {
        [Fact]
        public void NativeRecordsHaveTheEngineLayout()
        {
            // Sizes of the native records OpenSource and GetDevicesOptions receive.
            Assert.Equal((852, 480, 5104), (Marshal.SizeOf<SourceOptionsHandle>(), Marshal.SizeOf<OutOptionHandle>(), Marshal.SizeOf<DshowOpt>()));
        }

        [Fact]
        public void AVRationalParsesItsOwnStringForm()
        {
            // ToString gives "30000; 1001", and assigning that string back goes through
            // AVRational's implicit conversion, keeping both parts.
            AVRational rate = new AVRational(30000, 1001).ToString();
            Assert.Equal("30000; 1001", rate.ToString());
            Assert.Equal((30000, 1001), (rate.num, rate.den));
        }

        [Fact]
        public void AVRationalRejectsOtherStringsAsInvalidCast()
        {
            // Text without the separator, or with parts that are not integers, throws
            // InvalidCastException.
            foreach (var text in new[] { "30", "a; b" })
                Assert.Throws<InvalidCastException>(() => { AVRational rate = text; });
        }

        [Fact]
        public void JsonSerealizerRoundTripsTheHandleArrays()
        {
            var path = Path.GetTempFileName();
            var outs = new OutOptionHandle[2];
            // init fills in the defaults, including the -1 in sourcesID that the final check shows
            // survives the round trip.
            outs[0].init();
            outs[1].init();
            outs[1].fileName = "chunk001.mp4";
            outs[1].framerate = new AVRational(12);
            Assert.Equal(0, JsonSerealizer.Serialize(outs, path));
            var read = (OutOptionHandle[])JsonSerealizer.Deserialize(new OutOptionHandle[0], path);
            File.Delete(path);
            Assert.Equal(("chunk001.mp4", 12, 1, -1), (read[1].fileName, read[1].framerate.num, read[1].framerate.den, read[1].sourcesID[9]));
        }

        [Fact]
        public void JsonSerealizerFailuresKeepTheCallersObject()
        {
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "x.json");
            var defaults = new OutOptionHandle[1];
            // Serialize gives -1 for both an empty path and a path inside a missing folder.
            Assert.Equal(-1, JsonSerealizer.Serialize(defaults, ""));
            Assert.Equal(-1, JsonSerealizer.Serialize(defaults, missing));
            // On failure Deserialize returns the very object it was given.
            Assert.Same(defaults, JsonSerealizer.Deserialize(defaults, ""));
            Assert.Same(defaults, JsonSerealizer.Deserialize(defaults, missing));
        }

        [Fact]
        public void DshowDeviceInfoParsesADeviceAnswer()
        {
            var answer = "{\"DeviceName\":\"Cam\",\"PixelFormats\":[{\"FormatName\":\"yuyv422\",\"max_fps\":30,\"min_fps\":5,\"sizes\":[\"640x480\"]}],\"CodedFormats\":[{\"FormatName\":\"mjpeg\",\"max_fps\":60,\"min_fps\":1,\"sizes\":[\"1280x720\"]}]}";
            var info = JsonConvert.DeserializeObject<DshowDeviceInfo>(answer);
            Assert.Equal(("Cam", "yuyv422", 5f, "640x480"), (info.DeviceName, info.PixelFormats[0].FormatName, info.PixelFormats[0].min_fps, info.PixelFormats[0].sizes[0]));
            Assert.Equal(("mjpeg", 60f, "1280x720"), (info.CodedFormats[0].FormatName, info.CodedFormats[0].max_fps, info.CodedFormats[0].sizes[0]));
        }

        [Fact]
        public void CropOptionSerialisesAsTheTestProgramsAnonymousOne()
        {
            // Built as CaptureService builds the desktop source's otherOptions.
            var baseline = new BaseOptions<object[]>(new object[1]);
            // A name and four ints serialise as name, left, top, width and height, the same JSON
            // the capture test below builds from an anonymous object.
            baseline.options[0] = new ObjectOption<string, int, int, int, int>("crop", 10, 20, 1920, 1080);
            Assert.Equal("{\"options\":[{\"name\":\"crop\",\"left\":10,\"top\":20,\"width\":1920,\"height\":1080}]}", JsonConvert.SerializeObject(baseline));
        }

        [Fact]
        public async Task DesktopCaptureIsWrittenAtItsCropSize()
        {
            // The handles MainWindow's start button builds for desktop capture alone, cropped to 800x600.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            var sHandles = new SourceOptionsHandle[8];
            var oHandles = new OutOptionHandle[8];
            // All eight slots are initialised, though only the first of each is used, since
            // OpenSource gets counts of 1.
            for (int i = 0; i < 8; i++)
            {
                sHandles[i].init();
                oHandles[i].init();
            }
            sHandles[0].format = "gdigrab";
            sHandles[0].name = "desktop";
            sHandles[0].sourceID = 0;
            sHandles[0].enable = 1;
            sHandles[0].type = 0;
            sHandles[0].otherOptions = JsonConvert.SerializeObject(new { options = new object[] { new { name = "crop", left = 100, top = 50, width = 800, height = 600 } } });
            sHandles[0].framerate = new AVRational(30, 1);
            oHandles[0].crf = 23;
            oHandles[0].preset = "medium";
            oHandles[0].codecName = "h264_qsv";
            oHandles[0].format = "";
            oHandles[0].type = 0;
            // Setting sourcesID[0] to 0 ties this output to the source whose sourceID is 0.
            oHandles[0].sourcesID[0] = 0;
            oHandles[0].outType = 1;
            oHandles[0].fileName = file;

            var stopped = new ManualResetEventSlim();
            // The callback sets the event on Stopped, letting the test wait up to 15 s after
            // calling Stop.
            SharpIntrface.AboutStateChange onState = state => { if (state == (int)RecorderStateEnum.Stopped) stopped.Set(); };
            var video = new SharpIntrface();
            SharpIntrface.SetStateChangeDelegate(video.manager, onState);
            Assert.Equal(0, SharpIntrface.OpenSource(video.manager, sHandles, 1, oHandles, 1));
            SharpIntrface.Start(video.manager);
            await Task.Delay(3000);
            SharpIntrface.Stop(video.manager);
            Assert.True(stopped.Wait(15000));
            // Keeps the delegate from being collected while native code may still call it.
            GC.KeepAlive(onState);

            var size = await VideoUtils.RunFfmpeg($@"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 ""{file}""", 30000, true);
            // The file has the crop's size rather than the desktop's, and lasts about 3 s.
            Assert.Equal("800,600", size.Trim());
            Assert.Equal(3.0, (await VideoUtils.GetVideoDuration(file)).TotalSeconds, 0);
            File.Delete(file);
        }
    }
}
