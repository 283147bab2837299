using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanlaTra.Ipc.Protocol.NamedPipes.Framing
{
    /// <summary>
    /// Converts between server identifiers and named pipe names.
    /// </summary>
    internal static class NamedPipeServerIdConverter
    {
        /// <summary>
        /// Gets the named pipe name for a server identifier.
        /// </summary>
        public static string GetDescriptorName(string serverId) => Path.Combine("telrario", serverId);

        /// <summary>
        /// Keeps the pipe paths that belong to servers and returns their server identifiers.
        /// </summary>
        public static IEnumerable<string> FilterAndNormalizeDescriptors(IEnumerable<string> files)
        {
            var searchDir = GetSearchDirectory();
            // Joins the search directory and the name prefix, giving \\.\pipe\telrario\; a pipe
            // path of \\.\pipe\telrario\abc becomes "abc".
            var prefix = searchDir + "telrario\\";

            // Pipe names are compared without regard to case, so the prefix match ignores case as
            // well, while the returned identifier keeps the casing it was listed with.
            return files.Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Substring(prefix.Length));
        }

        /// <summary>
        /// Gets the directory where named pipes are listed.
        /// </summary>
        public static string GetSearchDirectory() => @"\\.\pipe\";
    }
}
