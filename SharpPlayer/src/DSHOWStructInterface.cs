/*
 * Declares the enums and structs that carry frames, messages, options and device descriptions
 * between the managed player and the native capture engine. FrameInfo, Message and DshowOpt use
 * sequential ANSI layout with fixed inline string buffers, so their field order and SizeConst
 * values set the marshalled layout. StreamTypeEnum gives the values 0 and 1 two readings:
 * WebcamControl compares a frame's type with VS_VIDEO and a message's type with VS_ERROR.
 * RecorderStateEnum maps the engine's integer state codes, with extra names that compare equal to
 * the first two codes.
 */
using System;
using System.Runtime.InteropServices;

namespace SharpPlayer
{
    public enum StreamTypeEnum
    {
        /// <summary>
        /// VS_VIDEO and VS_MESSAGE are both 0, and VS_ERROR and VS_AUDIO are both 1, so each pair
        /// reads the same number in a different field.
        /// </summary>
        VS_VIDEO = 0,
        VS_ERROR = 1,
        VS_MESSAGE = 0,
        VS_AUDIO = 1,
        VS_OTHER = -1
    }

    public enum OptionValueType
    {
        NUMBER,
        RATION,
        STRING
    }

    public enum DeviceTypeEnum
    {
        /// <summary>
        /// Mirrors StreamTypeEnum numerically, so a device type and a stream type can be compared
        /// after casting to int.
        /// </summary>
        VS_VIDEO = StreamTypeEnum.VS_VIDEO,
        VS_AUDIO = StreamTypeEnum.VS_AUDIO,
        VS_OTHER = StreamTypeEnum.VS_OTHER
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public unsafe struct FrameInfo
    {
        /// <summary>
        /// Points to an array of plane pointers; FrameToBitmap reads only the first plane.
        /// </summary>
        public byte** frame;
        /// <summary>
        /// Per-plane row strides in bytes, parallel to frame; only the first entry is read for a
        /// packed BGR24 image.
        /// </summary>
        public int* linesize;
        public int height;
        public int width;
        public int pts;
        public int type;
        public int channels;
        public int channelLayout;
        public int sampleRate;
        public int sampleSize;
        public int sourceID;

        /// <summary>
        /// Inline buffer of 10 ANSI characters; longer text does not fit the marshalled field.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string format;
        public AVRational timebase;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Message
    {
        public int messageType;
        public int num;

        /// <summary>
        /// Inline 1024-character ANSI buffer holding the message text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string message;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DshowOpt
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string name;
        public Int32 type;
        /// <summary>
        /// Inline 5000-character buffer; the option's answer text must fit in it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5000)]
        public string jsonAnsver;
    }

    public struct DshowDeviceInfo
    {
        public string DeviceName;
        public FormatNames[] PixelFormats;
        public FormatNames[] CodedFormats;
    }

    public struct FormatNames
    {
        public string FormatName;
        public float max_fps;
        public float min_fps;
        public string[] sizes;
    }

    struct DshowAudioDeviceInfo
    {
        public string DeviceName;
        public int[] SampleRates;
        public int[] Channels;
        public int[] BitsPerFrame;
    }

    /// <summary>
    /// The engine's state codes 0/1/2. The upper-case names are the ones the main app waits on:
    /// NONE, STOPPED and Ready for the idle code after a stop, RecordActive for the running one.
    /// </summary>
    public enum RecorderStateEnum
    {
        Stopped,
        Running,
        Error,
        NONE = Stopped,
        STOPPED = Stopped,
        Ready = Stopped,
        RecordActive = Running
    }

    public enum OutType
    {
        CALLBACK_TYPE,
        FILE_TYPE,
        CALLBACK_AND_FILE
    }
}
