/*
 * Returns "IPM" when the HTTP runtime uses the integrated pipeline and "CPM" otherwise. The
 * runtime is read lazily on the first call and cached after that.
 */
using System;
using System.Security.Cryptography;
using LanlaTra.Diagnostics;
using LanlaTraNetFramework.Framework;

namespace LanlaTra.AspNet.Tray
{
    public class AspNetHostingMode : IHostingMode
    {
        private readonly Lazy<string> _hostingMode;

        public AspNetHostingMode(IHttpRuntime httpRuntime)
        {
            _hostingMode = new Lazy<string>(() => httpRuntime.UsingIntegratedPipeline ? "IPM" : "CPM");
        }

        public string GetHostingMode() => _hostingMode.Value;
    }
}
