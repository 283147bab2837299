using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanlaTra.Ipc.Protocol.UnixSockets.Framing
{
    internal static class UnixSocketServerIdConverter
    {
        /// <summary>
        /// Server ids become file names, so they must not contain path separators.
        /// </summary>
        public static string GetDescriptorName(string serverId)
        {
            return Path.Combine(GetSearchDirectory(), $"telrario-{serverId}");
        }

        public static IEnumerable<string> FilterAndNormalizeDescriptors(IEnumerable<string> files)
        {
            string searchDirectory = GetSearchDirectory();
            // Both ends derive the prefix the same way, so a descriptor built by GetDescriptorName
            // for "a1" (temp path plus "telrario-a1") is matched here and yields "a1"; matching
            // ignores case.
            string prefix = Path.Combine(searchDirectory, "telrario-");
            return from x in files
                   where x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                   select x.Substring(prefix.Length, x.Length - prefix.Length);
        }

        public static string GetSearchDirectory()
        {
            return Path.GetTempPath();
        }
    }
}
