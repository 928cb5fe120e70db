using System.Runtime.InteropServices;

namespace SharpPlayer
{
    /// <summary>
    /// Field order and types mirror the native struct passed to SharpPlayerLib, so fields must not
    /// be reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AVRational
    {
        public int num; ///< Numerator
        public int den; ///< Denominator

        public override string ToString()
        {
            return num.ToString() + "; " + den.ToString();
        }
        /// <summary>
        /// A whole number n becomes n/1, so a frame rate of 30 is stored as 30/1.
        /// </summary>
        public AVRational(int numerator)
        {
            num = numerator;
            den = 1;
        }
        public AVRational(int numerator,int denominator)
        {
            num = numerator;
            den = denominator;
        }
        /// <summary>
        /// Parses the "num; den" form that ToString produces, so "30000; 1001" gives num 30000 and
        /// den 1001; int.Parse tolerates the space after the semicolon.
        /// </summary>
        public static implicit operator AVRational(string v)
        {
            string[] s = v.Split(';');
            // A string without a semicolon, with non-numeric parts or with out-of-range values
            // surfaces as InvalidCastException, not as the parse error.
            try
            {
                return new AVRational() { num = int.Parse(s[0]), den = int.Parse(s[1]) };
            }
            catch
            {
                throw new System.InvalidCastException("Cannot convert the string '" + v.ToString() + "' into a AVRational");
            }
        }
    }


    /// <summary>
    /// Layout is fixed for marshalling; every ByValTStr string is copied into a fixed ANSI buffer
    /// of SizeConst bytes including the terminator, so longer values are cut short.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct SourceOptionsHandle
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string format;               // Input file format 
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string frameFormat;        // Input file frame format. If empty, uses format
        /// <summary>
        /// Paths longer than 255 characters do not fit this buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string name; // Input file path
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string codec;                // Input file codec
        public AVRational framerate;        // Input file streams frame rate
        public int width;                   // Input file video width
        public int height;                  // Input file video height
        public int bufferSize;              // Input file network buffer size
        public int sampleRate;              // Input file audio sample rate 
        public int sampleSize;              // Input file audio sample size 
        public int channels;                // Input file audio channels count
        public int channelLayout;           // Input file audio channel layout 
        public int type;                    // Media stream type
        public int sourceID;                // Media stream number
        public int enable;                  
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string otherOptions;         // additional options
        public int timeDelay;

        /// <summary>
        /// The parameter is unused; it exists only because a struct cannot declare its own
        /// parameterless constructor, and it sets the same defaults as init.
        /// </summary>
        public SourceOptionsHandle(object d)
        {
            format = "";
            frameFormat = "";
            name = "";
            codec = "";
            framerate.num = 0;
            framerate.den = 0;
            width = 0;
            height = 0;
            bufferSize = 0;
            // -1 is the default for the audio fields and ids, while video sizes and buffer size
            // default to 0.
            sampleRate = -1;
            sampleSize = -1;
            channels = -1;
            channelLayout = -1;
            type = -1;
            sourceID = -1;
            enable = 0;
            otherOptions = "";
            timeDelay = 0;
        }
        public void init()
        {
            format = "";                // Input file format  
            frameFormat = "";           // Input file frame format. If empty, uses format
            name = ""; ;                // Input file path
            codec = "";                 // Input file codec
            framerate.num = 0;          // Input file streams frame rate
            framerate.den = 0;          // Input file streams frame rate
            width = 0;                  // Input file video width
            height = 0;                 // Input file video height
            bufferSize = 0;             // Input file network buffer size
            sampleRate = -1;            // Input file audio sample rate 
            sampleSize = -1;            // Input file audio sample size 
            channels = -1;              // Input file audio channels count
            channelLayout = -1;         // Input file audio channel layout 
            type = -1;                  // Media stream type
            sourceID = -1;              // Media stream number
            enable = 0;
            otherOptions = "";          // additional options
            timeDelay = 0;
        }
    }

    /// <summary>
    /// Marshalled by value to the native library, so field order, types and buffer sizes must stay
    /// as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct OutOptionHandle
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string format;         // out format
        public int width;               // out video width
        public int height;              // out video height
        public int sampleRate;          //out sample rate
        public int sampleSize;          //out sample size
        public int sampleFmt;
        public int channels;               //out audio channels
        public int channelLayout;        //out audio channel layout
        public int type;                //source type
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
        public string codecName;        //out codec name
        public int bitrate;             //out bit rate
        public int crf;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string preset;
        /// <summary>
        /// The native side expects exactly 10 ints; an array of any other length breaks the
        /// by-value copy, which is why init always allocates 10.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public int[] sourcesID;

        public int outID;
        public float timescale;
        public AVRational framerate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string fileName;         // out file name  
        public int outType;

        public void init()
        {
            format = "";         // out format
            width = 0;           // out video width
            height = 0;          // out video height
            sampleRate = -1;      //out sample rate
            crf = 0;
            sampleSize = -1;      //out sample size
            sampleFmt = -1;
            channels = -1;           //out audio channels
            channelLayout = -1;   //out audio channel layout
            type = -1;            //source type
            codecName = "";    //out codec name
            bitrate = -1;          //out bit rate
            outID = -1;

            // Unused slots are -1, so at most 10 sources can be linked to one output.
            sourcesID = new int[10];
            for (int i = 0; i < 10; i++)
            {
                sourcesID[i] = -1;
            }
            preset = "";
            // Timescale defaults to 1, unlike the other numeric fields.
            timescale = 1;
            framerate.den = 0;          // out frame rate
            framerate.num = 0;         // out frame rate
            outType = -1;
        }
    }
}
