// Stand-in for DirectShowLib's DsDevice and FilterCategory (the package is not served): only the
// members the program calls. On Windows it lists a category's devices through the system device
// enumerator (COM); elsewhere there is no such system and the list is empty.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
        public static readonly Guid AudioInputDevice = new Guid("33D9A762-90C8-11D0-BD43-00A0C911CE86");
    }

    public class DsDevice
    {
        static readonly Guid SystemDeviceEnum = new Guid("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");

        public string Name { get; }
        public string DevicePath { get; }

        DsDevice(string name, string devicePath)
        {
            Name = name;
            DevicePath = devicePath;
        }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            var devices = new List<DsDevice>();
            if (!OperatingSystem.IsWindows())
                return devices.ToArray();

            var devEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum));
            // S_FALSE (1) with no enumerator means the category is empty.
            if (devEnum.CreateClassEnumerator(ref category, out IEnumMoniker monikers, 0) != 0 || monikers == null)
                return devices.ToArray();

            CreateBindCtx(0, out IBindCtx ctx);
            var moniker = new IMoniker[1];
            var bagId = typeof(IPropertyBag).GUID;
            while (monikers.Next(1, moniker, IntPtr.Zero) == 0)
            {
                moniker[0].BindToStorage(ctx, null, ref bagId, out object bag);
                ((IPropertyBag)bag).Read("FriendlyName", out object name, IntPtr.Zero);
                // Audio inputs have no DevicePath; their moniker's display name identifies them instead.
                if (((IPropertyBag)bag).Read("DevicePath", out object path, IntPtr.Zero) != 0)
                {
                    moniker[0].GetDisplayName(ctx, null, out string displayName);
                    path = displayName;
                }
                devices.Add(new DsDevice(name as string, path as string));
            }
            return devices.ToArray();
        }

        [DllImport("ole32.dll")]
        static extern int CreateBindCtx(int reserved, out IBindCtx ctx);
    }

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator(ref Guid category, out IEnumMoniker monikers, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propName, out object value, IntPtr errorLog);
    }
}
