using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telrario.AgentLib
{
    public partial class Bindings
    {
        /// <summary>
        /// Copies managedString into unmanaged memory as NUL-terminated UTF-8; the caller frees it
        /// with Marshal.FreeHGlobal. A null string gives IntPtr.Zero, which the native library
        /// reads as "not given" and which FreeHGlobal ignores.
        /// </summary>
        private static IntPtr NativeUtf8FromString(string managedString)
        {
            if (managedString == null)
            {
                return IntPtr.Zero;
            }

            var bytes = Encoding.UTF8.GetBytes(managedString);
            var nativeUtf8 = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, nativeUtf8, bytes.Length);
            Marshal.WriteByte(nativeUtf8, bytes.Length, 0);
            return nativeUtf8;
        }
    }
}
