/*
 * Declares a COM interop view of the Windows Script Host shortcut object, with its full name,
 * arguments, icon location and target path, and a Save call. ComImport with TypeIdentifier makes
 * this a type-equivalent local copy, so the runtime matches it to the COM interface by its GUID.
 * COM calls go through vtable slots in declaration order. The members and the gap placeholders
 * must therefore stay in exactly this sequence.
 */
namespace IWshRuntimeLibrary
{
    /// <summary>
    /// The GUID is the COM interface identifier and must stay exact, or casting the COM object to
    /// this interface fails.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [System.Runtime.InteropServices.TypeIdentifier]
    [System.Reflection.DefaultMember("FullName")]
    public interface IWshShortcut
    {
        /// <summary>
        /// DispId 0 is the default member, matching the DefaultMember attribute naming FullName.
        /// Only a getter is declared, so FullName is read-only through this view.
        /// </summary>
        [System.Runtime.InteropServices.DispId(0)]
        string FullName
        {
            // BStr marshalling returns the COM BSTR as a .NET string.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(0)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        [System.Runtime.InteropServices.DispId(1000)]
        string Arguments
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1000)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            // The setter marshals the .NET string into a BSTR passed inward to COM.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1000)]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [param: System.Runtime.InteropServices.In]
            set;
        }

        /// <summary>
        /// A _VtblGap placeholder reserves vtable slots for members not declared here. The last
        /// number is the count of slots skipped, so _VtblGap1_4 skips four slots and keeps
        /// IconLocation's accessors on their correct slots.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public sealed extern void _VtblGap1_4();

        [System.Runtime.InteropServices.DispId(1003)]
        string IconLocation
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1003)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1003)]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [param: System.Runtime.InteropServices.In]
            set;
        }

        /// <summary>
        /// Skips one slot, placing TargetPath's accessors where COM expects them.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public sealed extern void _VtblGap2_1();

        [System.Runtime.InteropServices.DispId(1005)]
        string TargetPath
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1005)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1005)]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            [param: System.Runtime.InteropServices.In]
            set;
        }

        /// <summary>
        /// Skips five slots before Save.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public sealed extern void _VtblGap3_5();

        /// <summary>
        /// Writes the shortcut using the property values set beforehand.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2001)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Save();
    }
}
