/*
 * Runs as a background job that pulls the assemblies the native profiler has recorded for the
 * current AppDomain and hands each one to the assembly tracker. UpdateState runs from the
 * constructor and on config changes. It reads the assess, inventory and unit-test settings to
 * decide whether the job is on, and the first time it is, it binds a profiler export as a
 * delegate. Each Process call invokes that delegate with the domain's friendly name, copies and
 * frees the returned BSTR, and parses its XML into AssemblyUpdateAssembly objects.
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
using DalteNo.Product.Protect;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.Product.SCA;
using NLog;

namespace LanlaTra.Instrumentation.Profiler
{
    public class GetLibrariesFromProfilerJob : IBackgroundJob, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("GetLibrariesFromProfilerJob");
        public string Name { get; } = "GetLibrariesFromProfilerJob";
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IExportsHelper _exportsHelper;
        private readonly IProfilerPathProvider _profilerPathProvider;
        private readonly IAssemblyTracker _assemblyTracker;

        private GetLibraryInfoForDomainDelegate _getLibraryInfo;
        private bool _enabled = false;

        /// <summary>
        /// The native side returns a BSTR pointer, or zero when it has nothing to report. The
        /// domain name is passed as a wide string.
        /// </summary>
        private delegate IntPtr GetLibraryInfoForDomainDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] string appDomainName);

        public GetLibrariesFromProfilerJob(IConfiguration config,
                                           IRuntimeUtil runtimeUtil,
                                           IExportsHelper exportsHelper,
                                           IProfilerPathProvider profilerPathProvider,
                                           IAssemblyTracker assemblyTracker)
        {
            _config = config;
            var intervalMillis = _config.GetIntValue("agent.dotnet.secret.library_activity_interval_ms");
            // Zero or a negative value keeps the 30-second default; 500, for example, gives a
            // half-second interval.
            if (intervalMillis > 0)
            {
                Interval = TimeSpan.FromMilliseconds(intervalMillis);
            }
            _runtimeUtil = runtimeUtil;
            _exportsHelper = exportsHelper;
            _profilerPathProvider = profilerPathProvider;
            _assemblyTracker = assemblyTracker;

            // UpdateState rethrows when the export cannot be bound. So if collection is enabled, a
            // missing export makes construction fail before the event handler is attached.
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny(new[]
                            {
                                "assess.enable",
                                "inventory.enable",
                                "agent.dotnet.secret.is_unit_test_context"
                            }))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Collection runs when either assess or inventory is on, and never in a unit-test
            // context.
            _enabled = (_config.GetBoolValue("assess.enable") || _config.GetBoolValue("inventory.enable"))
                       && !_config.GetBoolValue("agent.dotnet.secret.is_unit_test_context");
            // The delegate is bound only once. Turning collection off later keeps it, and turning
            // it back on reuses it without a new lookup.
            if (_enabled && _getLibraryInfo == null)
            {
                var profilerPath = _profilerPathProvider.ProfilerPath;
                var exportName = _runtimeUtil.NetFramework ? "ClrGetLibraryInfo" : "CoreClrGetLibraryInfo";
                Logger.Debug(() =>
                    $"Setting up library collection job from: '{profilerPath}'.  AppDomain [{AppDomain.CurrentDomain.Id}]: {AppDomain.CurrentDomain.FriendlyName}");

                try
                {
                    _getLibraryInfo = _exportsHelper.GetExportedMethodPointer<GetLibraryInfoForDomainDelegate>(
                        profilerPath,
                        exportName);
                    Logger.Debug(() => $"Successfully initialized Library export delegates: {exportName}");
                }
                catch (Exception e)
                {
                    var message = $"Could not setup library collection job {exportName}.";
                    Logger.Error(e, message);
                    // When this runs from OnConfigChanged, the rethrown exception goes back to
                    // whatever raised ConfigChanged.
                    throw;
                }
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled)
            {
                // The profiler allocates the BSTR and the caller frees it; a zero pointer means no data.
                string libraryData = null;
                var libraryPtr = _getLibraryInfo.Invoke(AppDomain.CurrentDomain.FriendlyName);
                if (libraryPtr != IntPtr.Zero)
                {
                    // The string must be copied into managed memory before FreeBSTR releases the
                    // native buffer, so the order of these two calls matters.
                    libraryData = Marshal.PtrToStringBSTR(libraryPtr);
                    Marshal.FreeBSTR(libraryPtr);
                }

                if (!string.IsNullOrEmpty(libraryData))
                {
                    Logger.Trace(() => $"GetLibrariesFromProfilerJob: Got library data: {libraryData}");
                    using (new ProtectScopeHelper())
                    {
                        // ParseLibraryData returns a lazy sequence, so each assembly is built
                        // while this loop enumerates it. An error while building one is thrown
                        // here, not inside ParseLibraryData's try block.
                        foreach (var assembly in ParseLibraryData(libraryData))
                        {
                            _assemblyTracker.OnAssemblyUpdate(assembly);
                        }
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads every Assembly child of the root, whatever the root is named. For example, an
        /// Assembly with Id "5", one UsedClasses child holding c elements "X" and "Y", and one
        /// Module with Id "7" gives Id 5, UsedClasses [X, Y] and one module with Id 7.
        /// </summary>
        public static IEnumerable<AssemblyUpdateAssembly> ParseLibraryData(string libraryData)
        {
            try
            {
                return XElement.Parse(libraryData).Elements("Assembly").Select(a =>
                {
                    var assembly = new AssemblyUpdateAssembly
                    {
                        Id = GetUlongXElementAttributeValue(a, "Id"),
                        Name = GetStringXElementAttributeValue(a, "Name"),
                        AppDomainName = GetStringXElementAttributeValue(a, "AppDomainName"),
                        Version = XmlUtils.GetStringXElementValue(a, "Version"),
                        TotalClasses = (int)XmlUtils.GetLongXElementValue(a, "TotalClasses")
                    };
                    // Class names from all UsedClasses children are merged into one array. An
                    // assembly with none gets an empty array, not null.
                    assembly.UsedClasses = a.Elements("UsedClasses").Elements("c").Select(c => c.Value).ToArray();
                    assembly.Modules = a.Elements("Modules").Elements("Module").Select(
                            m => new AssemblyUpdateAssemblyModule
                            {
                                Id = GetUlongXElementAttributeValue(m, "Id"),
                                Path = GetStringXElementAttributeValue(m, "Path")
                            })
                        .ToArray();
                    return assembly;
                });
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error parsing profiler library data");
            }

            // Reached only when XElement.Parse throws; malformed XML is logged and yields an empty
            // sequence.
            return Enumerable.Empty<AssemblyUpdateAssembly>();
        }

        private static string GetStringXElementAttributeValue(XElement elem, string name) => elem?.Attribute(name)?.Value;
        /// <summary>
        /// Missing, negative or non-numeric values all become 0: "-1" and "abc" both give 0, while
        /// "42" gives 42.
        /// </summary>
        private static ulong GetUlongXElementAttributeValue(XElement elem, string name)
        {
            var attr = elem?.Attribute(name);
            if (attr != null && ulong.TryParse(attr.Value, out var value))
                return value;
            return 0;
        }

        public void Dispose()
        {
            // Detaches the handler so the configuration no longer holds this job or calls
            // UpdateState on it.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
