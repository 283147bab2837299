/*
 * Platform-invoke bindings to kernel32's LoadLibrary and GetProcAddress, for loading a native DLL
 * by name and finding an exported function's address. SetLastError lets callers read Win32 errors
 * after a zero handle.
 */
using System;
using System.Runtime.InteropServices;

namespace LanlaTra.Sensors
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibrary")]
        internal static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPTStr)] string name);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string name);    
    }
}
