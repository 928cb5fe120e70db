using System;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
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
            AVRational rate = new AVRational(30000, 1001).ToString();
            Assert.Equal("30000; 1001", rate.ToString());
            Assert.Equal((30000, 1001), (rate.num, rate.den));
        }

        [Fact]
        public void AVRationalRejectsOtherStringsAsInvalidCast()
        {
            foreach (var text in new[] { "30", "a; b" })
                Assert.Throws<InvalidCastException>(() => { AVRational rate = text; });
        }

        [Fact]
        public void JsonSerealizerRoundTripsTheHandleArrays()
        {
            var path = Path.GetTempFileName();
            var outs = new OutOptionHandle[2];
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
            Assert.Equal(-1, JsonSerealizer.Serialize(defaults, ""));
            Assert.Equal(-1, JsonSerealizer.Serialize(defaults, missing));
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
            baseline.options[0] = new ObjectOption<string, int, int, int, int>("crop", 10, 20, 1920, 1080);
            Assert.Equal("{\"options\":[{\"name\":\"crop\",\"left\":10,\"top\":20,\"width\":1920,\"height\":1080}]}", JsonConvert.SerializeObject(baseline));
        }
    }
}
