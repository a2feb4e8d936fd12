using System;
using System.Runtime.InteropServices;

namespace Draverix.Graide.Gui
{
    /// <summary>
    /// COM registration interface. String getters fill a caller-supplied StringBuilder whose
    /// capacity is given by bufferSize.
    /// </summary>
    [Guid("FBCC0A2E-9D4D-4e82-A1B7-C1F0F9D6E199"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRegistration
    {
        /// <summary>
        /// name is passed as UTF-16 and key as ANSI. Plain bool here marshals as a 4-byte BOOL.
        /// </summary>
        [PreserveSig]
        bool BeginRegister([MarshalAs(UnmanagedType.LPWStr)]string name, [MarshalAs(UnmanagedType.LPStr)]string key);
        [PreserveSig]
        int GetCopyright([Out, MarshalAs(UnmanagedType.LPWStr)]System.Text.StringBuilder buffer, int bufferSize);
        [PreserveSig]
        uint GetExpirationDate();
        [PreserveSig]
        int GetProductName([Out, MarshalAs(UnmanagedType.LPWStr)]System.Text.StringBuilder buffer, int bufferSize);
        /// <summary>
        /// ANSI buffer, unlike the wide name buffers.
        /// </summary>
        [PreserveSig]
        int GetRegisteredKey([Out, MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder buffer, int bufferSize);
        [PreserveSig]
        int GetRegisteredName([Out, MarshalAs(UnmanagedType.LPWStr)]System.Text.StringBuilder buffer, int bufferSize);
        [PreserveSig]
        int GetRegistrationProgress();
        [PreserveSig]
        int GetVersionString([Out, MarshalAs(UnmanagedType.LPStr)]System.Text.StringBuilder buffer, int bufferSize);
        [PreserveSig]
        bool IsExpired();
    }
}
