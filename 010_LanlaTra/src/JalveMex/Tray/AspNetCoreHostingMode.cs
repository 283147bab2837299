/*
 * Reports the ASP.NET Core hosting mode by checking the server executable's path once, on the
 * first request, and caching the answer.
 */
using System;
using LanlaTra.Diagnostics;
using LanlaTra.Startup.Platform;

namespace JalveMex.Tray
{
    public class AspNetCoreHostingMode : IHostingMode
    {
        private readonly Lazy<string> _hostingMode;

        public AspNetCoreHostingMode(ISensorsEnvironment environment)
        {
            _hostingMode = new Lazy<string>(() =>
            {
                var serverPath = environment.ServerInfo.ServerPath;

                // Case-insensitive suffix match: a path ending in W3WP.EXE gives In-Process, while
                // one ending in dotnet.exe falls through to Out-Of-Process.
                if (serverPath.EndsWith("iisexpress.exe", StringComparison.OrdinalIgnoreCase)
                    || serverPath.EndsWith("w3wp.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return "In-Process";
                }
                return "Out-Of-Process";
            });
        }

        public string GetHostingMode() => _hostingMode.Value;
    }
}
