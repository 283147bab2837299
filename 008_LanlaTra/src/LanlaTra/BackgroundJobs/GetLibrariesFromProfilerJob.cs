/*
 * Periodically asks the native profiler for an XML snapshot of the assemblies loaded in the
 * current AppDomain, and passes each parsed assembly to the application activity tracker. The
 * constructor reads the interval and the enabled state from configuration. When the job is
 * enabled, it resolves a native export from the 32- or 64-bit profiler. Later changes to the
 * enablement keys repeat that check. Each Process call invokes the export, copies and frees the
 * returned BSTR, and parses it with ParseLibraryData before updating the tracker. Dispose detaches
 * the configuration handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.ApplicationActivity;
using LanlaTra.Profiler;
using LanlaTra.Protect;
using LanlaTra.Sensors.Utilities;
using NLog;

namespace LanlaTra.BackgroundJobs
{
    public class GetLibrariesFromProfilerJob : IBackgroundJob, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(GetLibrariesFromProfilerJob));

        public string Name { get; } = nameof(GetLibrariesFromProfilerJob);
        /// <summary>
        /// Default of 30 seconds, kept unless the constructor finds a positive configured interval.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

        private readonly IConfiguration _config;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IExportsHelper _exportsHelper;
        private readonly IProfilerPathProvider _profilerPathProvider;

        /// <summary>
        /// Resolved lazily by UpdateState the first time the job is enabled. It is not cleared when
        /// the job is later disabled.
        /// </summary>
        private GetLibraryInfoForDomainDelegate _getLibraryInfo;

        private bool _enabled;

        /// <summary>
        /// Background job that calls into the profiler to get a snapshot of loaded libraries.
        /// </summary>
        public GetLibrariesFromProfilerJob(
            IConfiguration config,
            IApplicationActivityTracker applicationActivityTracker,
            IRuntimeUtil runtimeUtil,
            IExportsHelper exportsHelper,
            IProfilerPathProvider profilerPathProvider)
        {
            _config = config;
            _applicationActivityTracker = applicationActivityTracker;
            _runtimeUtil = runtimeUtil;
            _exportsHelper = exportsHelper;
            _profilerPathProvider = profilerPathProvider;

            // A value of 5000 gives a 5 second interval. Zero or a negative value keeps the 30
            // second default.
            var intervalMs = _config.GetIntValue("agent.dotnet.secret.library_activity_interval_ms");
            if (intervalMs > 0)
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs);
            }

            // UpdateState runs before the handler is attached. If resolving the export throws, the
            // constructor fails and no subscription is left behind.
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these three keys can change the enabled state, so other configuration changes
            // are ignored.
            if (e.ChangedContainsAny("assess.enable", "inventory.enable", "agent.dotnet.secret.is_unit_test_context"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // For example, assess on, inventory off and not a unit test context gives enabled.
            // Turning on the unit test flag disables the job regardless of the other two keys.
            _enabled = (_config.GetBoolValue("assess.enable")
                       || _config.GetBoolValue("inventory.enable"))
                       && !_config.GetBoolValue("agent.dotnet.secret.is_unit_test_context");

            // The export is looked up at most once. A delegate already resolved is reused when the
            // job is re-enabled.
            if (_enabled && _getLibraryInfo == null)
            {
                // The profiler binary must match the process bitness, and the export name depends
                // on whether the runtime is .NET Framework or Core.
                var profilerPath = _runtimeUtil.X64BitProcess ? _profilerPathProvider.Profiler64Path : _profilerPathProvider.Profiler32Path;
                var exportName = _runtimeUtil.NetFramework ? "ClrGetLibraryInfo" : "CoreClrGetLibraryInfo";
                Logger.Debug(() => $"Setting up library collection job from: '{profilerPath}'.  AppDomain [{AppDomain.CurrentDomain.Id}]: {AppDomain.CurrentDomain.FriendlyName}");
                try
                {
                    _getLibraryInfo = _exportsHelper.GetExportedMethodPointer<GetLibraryInfoForDomainDelegate>(profilerPath,
                        exportName);
                    Logger.Debug(() => $"Successfully initialized Library export delegates: {exportName}");
                }
                catch (Exception e)
                {
                    var message = $"Could not setup library collection job {exportName}.";
                    Logger.Error(e, message);
                    // Rethrown after logging, so the failure reaches the constructor or whoever
                    // raised ConfigChanged.
                    throw;
                }
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled)
            {
                string libraryData;

                // The profiler filters libraries by the current AppDomain's friendly name,
                // marshaled as a wide string.
                var libraryPtr = _getLibraryInfo.Invoke(AppDomain.CurrentDomain.FriendlyName);
                if (libraryPtr != IntPtr.Zero)
                {
                    // The BSTR is copied into a managed string before it is freed. This job owns
                    // the returned pointer and must release it.
                    libraryData = Marshal.PtrToStringBSTR(libraryPtr);
                    Marshal.FreeBSTR(libraryPtr);
                }
                else
                {
                    libraryData = null;
                }

                // A null or empty result means there is nothing to report, so the tracker is not
                // touched.
                if (!string.IsNullOrEmpty(libraryData))
                {
                    Logger.Trace(() => $"GetLibrariesFromProfilerJob: Got library data: {libraryData}");

                    using (new ProtectScopeHelper())
                    {
                        foreach (var assembly in ParseLibraryData(libraryData))
                        {
                            _applicationActivityTracker.Assemblies.OnAssemblyUpdate(assembly);
                        }
                    }
                }
            }

            return Task.CompletedTask;
        }

        public static IEnumerable<AssemblyUpdateAssembly> ParseLibraryData(string libraryData)
        {
            try
            {
                // The Select is deferred, so this try only covers XML parsing. Each assembly is
                // built when the caller's foreach enumerates it.
                return XElement.Parse(libraryData)
                    .Elements("Assembly")
                    .Select(a => new AssemblyUpdateAssembly
                    {
                        Id = GetUlongXElementAttributeValue(a, "Id"),
                        Name = GetStringXElementAttributeValue(a, "Name"),
                        AppDomainName = GetStringXElementAttributeValue(a, "AppDomainName"),
                        Version = a.GetStringXElementValue("Version"),
                        Manifest = a.GetStringXElementValue("Manifest"),
                        TotalClasses = (int)a.GetLongXElementValue("TotalClasses"),
                        UsedClasses = a.Elements("UsedClasses").Elements("c").Select(c => c.Value).ToArray(),
                        Modules = a.Elements("Modules").Elements("Module").Select(m => new AssemblyUpdateAssemblyModule
                        {
                            Id = GetUlongXElementAttributeValue(m, "Id"),
                            Path = GetStringXElementAttributeValue(m, "Path")
                        }).ToArray()
                    });
            }
            catch (Exception e)
            {
                // Malformed XML yields a warning and an empty sequence instead of an exception.
                Logger.Warn(e, "Error parsing profiler library data");
                return Enumerable.Empty<AssemblyUpdateAssembly>();
            }
        }

        private static string GetStringXElementAttributeValue(XElement elem, string name)
        {
            // A missing element or attribute yields null.
            return elem?.Attribute(name)?.Value;
        }

        /// <summary>
        /// A missing or non-numeric attribute yields 0. For example, "42" gives 42, while "-1" or
        /// "abc" gives 0.
        /// </summary>
        private static ulong GetUlongXElementAttributeValue(XElement elem, string name)
        {
            var attrib = elem?.Attribute(name);
            if (attrib != null)
            {
                if (ulong.TryParse(attrib.Value, out var result))
                {
                    return result;
                }
            }

            return 0;
        }

        /// <summary>
        /// Signature of the native export. It returns a BSTR pointer, or zero when there is no
        /// data.
        /// </summary>
        private delegate IntPtr GetLibraryInfoForDomainDelegate([MarshalAs(UnmanagedType.LPWStr)]string appDomainName);

        public void Dispose()
        {
            // Detaches the handler so configuration changes no longer reach this instance.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
