using System.Runtime.InteropServices;
using System.Text;

namespace DalteNo.Utilities
{
    /// <summary>
    /// P/Invoke declarations for Win32 calls used by the file path helpers.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Gets the short path (8.3) version of a long path
        /// </summary>
        /// <param name="path">file or directory path</param>
        /// <param name="shortPath">the buffer that the 8.3 path will be stored</param>
        /// <param name="shortPathLength">the length of the buffer that is supplied</param>
        /// <returns>non-zero means success, 0 means failure</returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern int GetShortPathName([MarshalAs(UnmanagedType.LPWStr)]string path, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder shortPath, int shortPathLength);
    }
}
