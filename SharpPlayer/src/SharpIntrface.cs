/*
 * Binds the native SharpPlayerLib.dll entry points and wraps one native manager handle per
 * instance. The constructor creates the manager and the finalizer deletes it. Calls that take a
 * handle receive manager, such as OpenSource with input and output option arrays, Start, Stop and
 * the callback setters. Native code reports messages, frames and state changes through the
 * delegate types declared here.
 */
using System.Runtime.InteropServices;

namespace SharpPlayer
{
    public class SharpIntrface
    {
        public nint manager;

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint ManagerCreate();

        /// <summary>
        /// _count and _outCount tell the native side how many entries to read from each array.
        /// </summary>
        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenSource(nint _manager, SourceOptionsHandle[] _inOpt, int _count,//Input options
            OutOptionHandle[] _outOpt, int _outCount);//Output options

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Start(nint _manager);

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Stop(nint _manager);

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DeleteManager(nint _manager);

        /// <summary>
        /// The native side calls these delegates as stdcall. The caller must keep each delegate
        /// instance passed to a setter referenced, because the garbage collector does not track the
        /// native copy of the function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void AboutMessage(ref Message _mess);

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMessageDelegate([MarshalAs(UnmanagedType.FunctionPtr)] AboutMessage _messDell);

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetDevicesOptions(ref DshowOpt _inOpt);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void FrameUpdate(ref FrameInfo _frameInfo);

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFrameUpdateDelegate(nint _manager, [MarshalAs(UnmanagedType.FunctionPtr)] FrameUpdate _frameUpdate);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void AboutStateChange(int _state);

        [DllImport("SharpPlayerLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetStateChangeDelegate(nint _manager, [MarshalAs(UnmanagedType.FunctionPtr)] AboutStateChange _aboutStateChage);

        public SharpIntrface()
        {
            manager = ManagerCreate();
        }

        /// <summary>
        /// Runs on the finalizer thread at some point after the object becomes unreachable, not at
        /// a fixed time.
        /// </summary>
        ~SharpIntrface()
        {
            DeleteManager(manager);
        }
    }

    /// <summary>
    /// A null property means that source is not set.
    /// </summary>
    public class InputOptions
    {
        public SourceOptionsHandle? Video { get; set; }
        public SourceOptionsHandle? Microphone { get; set; }
        public SourceOptionsHandle? Loopback { get; set; }
    }
}
