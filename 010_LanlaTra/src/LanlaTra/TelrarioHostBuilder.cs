using System;
using Autofac;
using Autofac.Builder;
using DalteNo.Autofac;
using DalteNo.DiagnosticTimings;
using DalteNo;
using DalteNo.Logs;
using LanlaTra.Utilities;
using NLog;
using StackExchange.Profiling;

namespace LanlaTra
{
    public static class TelrarioHostBuilder
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioHostBuilder));
        private static readonly object Lock = new object();
        private static readonly DebuggerHelper DebuggerHelper = new DebuggerHelper();
        private static bool _initialized = false;
        private static bool _initializedSuccessfully = false;
        private static IBaseTelrarioHost _host;

        /// <summary>
        /// Construct and initialize the <see cref="ITelrarioHost"/> container
        /// and related services.
        ///
        /// </summary>
        public static BuildOutcome<T> InitializeOnce<T>(
            Action<ContainerBuilder> resolverConfig,
            Action<string> logCatastrophicError)
            where T : class, IBaseTelrarioHost
        {
            // True only for the caller that ran the initialization; every other caller, before or
            // after, sees false.
            var attempted = false;
            // Double-checked lock: the outer read skips locking once set, the inner read stops a
            // second thread that waited on the lock from initializing again.
            if (_initialized == false)
            {
                lock (Lock)
                {
                    if (_initialized == false)
                    {
                        attempted = true;
                        try
                        {
                            DebuggerHelper.WaitForAttach();

                            using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(TelrarioHostBuilder)}.{nameof(NLogManager.ConfigureMemoryBufferingAndReload)}"))
                            {
                                NLogManager.ConfigureMemoryBufferingAndReload();
                            }

                            IContainer container;
                            System.Threading.Tasks.Task startupPreJitTask;

                            using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(TelrarioHostBuilder)}.{nameof(BuildContainerForHost)}"))
                            {
                                container = BuildContainerForHost<T>(resolverConfig);
                            }

                            TestUtilityInternals.SetContainer(container);

                            // Pre-JIT runs on a pool thread so it overlaps with resolving the
                            // host; it is started after the container exists so the resolved types
                            // are already loaded.
                            startupPreJitTask = System.Threading.Tasks.Task.Run(PreJitStartupCode);

                            using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(TelrarioHostBuilder)}.Container.Resolve"))
                            {
                                _host = container.Resolve<T>();
                            }

                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(TelrarioHostBuilder)}.{nameof(PreJitStartupCode)}.Wait"))
                            {
                                // just a safeguard
                                startupPreJitTask.Wait();
                            }
                            sw.Stop();

                            // Over 50ms of waiting means the background work outlasted Resolve, so
                            // the overlap did not hide its cost.
                            if (sw.ElapsedMilliseconds > 50)
                            {
                                Logger.Warn($"Spent {sw.ElapsedMilliseconds}ms waiting for Pre-JIT startup task to complete");
                            }

                            using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(TelrarioHostBuilder)}.Host.Initialize"))
                            {
                                // Only a completed Initialize sets success; any exception leaves
                                // it false, so Success is true only when the host itself reported
                                // success.
                                _initializedSuccessfully = _host.Initialize();
                            }

                            _initialized = true;
                        }
                        catch (Exception e)
                        {
                            _initializedSuccessfully = false;
                            // Marked initialized even on failure so later callers never retry;
                            // they get Success false and InitializationAttempted false.
                            _initialized = true;

                            var fatalFailureMessage = "A handled exception occurred during Telrario sensor initialization. Application startup will occur without LanlaTra loaded, " +
                                $"the application will not be analyzed. {e}";

                            // Each reporting channel is guarded separately so a failing console or
                            // callback cannot stop the remaining reports or escape the catch.
                            try { Console.WriteLine(fatalFailureMessage); } catch (Exception) { }

                            try { logCatastrophicError(fatalFailureMessage); } catch (Exception) { }

                            Logger.Error(fatalFailureMessage);
                        }
                    }
                }
            }

            // Runs on every call, not just the first, so each caller after a failed start may
            // trigger termination again. If the exception came before Resolve, _host is null and
            // nothing is terminated.
            if (_initializedSuccessfully == false && (_host?.TerminateOnError ?? false))
            {
                _host.TerminateApplication();
            }

            // Host is the shared instance for every caller and can be null when startup failed
            // before Resolve.
            return new BuildOutcome<T>
            {
                Success = _initializedSuccessfully,
                InitializationAttempted = attempted,
                Host = (T)_host
            };
        }

        /// <summary>
        /// Initializes the application-level <see cref="IContainer"/>.
        /// This method is intended to be called only once during host
        /// initialization, and is invoked internally.
        /// If another <see cref="IContainer"/> is needed, use the <see cref="ContainerBuilder"/>
        /// directly
        ///
        /// *You will control the lifetime of an IContainer returned from this method.*
        /// </summary>
        private static IContainer BuildContainerForHost<T>(Action<ContainerBuilder> resolverConfig)
            where T : class, IBaseTelrarioHost
        {
            var cb = new ContainerBuilder()
                .WithTelrarioConventions(); // register core types

            cb.RegisterType<T>()
                    .AsSelf()
                    .SingleInstance();
            // IBaseTelrarioHost resolves through T, so both share the single T instance.
            cb.Register(x => x.Resolve<T>()).As<IBaseTelrarioHost>();

            // Platform registrations come after the core ones, so in Autofac they override earlier
            // registrations of the same service.
            resolverConfig(cb); // platform-specific types

            return cb.Build(ContainerBuildOptions.None);
        }

        private static void PreJitStartupCode()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            string[] types = new[]
            {
                "Telrario.TeamServer.Requests.ServerRequest",
                "Telrario.TeamServer.Requests.JsonTeamServerBaseRequest",
                "Telrario.TeamServer.Handlers.RequestLoggingHandler",
                "Telrario.TeamServer.Handlers.DynamicGzipRequestHandler",
                "Telrario.TeamServer.Http.TeamServerHttpClientWrap",
            };

            var methodsCalled = new System.Collections.Generic.List<System.Reflection.MethodInfo>();

            for (int i = 0; i < assemblies.Length; i++)
            {
                var assembly = assemblies[i];

                // Only assemblies whose full name starts with "Telrario" are searched for the
                // listed types.
                if (!assembly.FullName.StartsWith("Telrario"))
                {
                    continue;
                }

                for (int m = 0; m < types.Length; m++)
                {
                    var t = types[m];

                    var type = assembly.GetType(t);
                    if (type == null)
                    {
                        continue;
                    }

                    var methods = type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    for (int k = 0; k < methods.Length; k++)
                    {
                        var method = methods[k];

                        foreach (var attrib in method.CustomAttributes)
                        {
                            // Matched by attribute type name, not type identity, so an attribute
                            // of that name from any assembly counts. A method with several such
                            // attributes is added once per attribute and invoked that many times.
                            if (attrib.AttributeType.Name == nameof(PreJitAttribute))
                            {
                                methodsCalled.Add(method);
                            }
                        }
                    }
                }
            }

            foreach (var m in methodsCalled)
            {
                // Only public static methods are collected; they are invoked with no arguments, so
                // a [PreJit] method with parameters throws here.
                m.Invoke(null, null);
            }

            sw.Stop();

            Logger.Debug($"Pre-JIT work took {sw.ElapsedMilliseconds}ms (in the background, {methodsCalled.Count} [PreJit] methods)");
        }

    }

    /// <summary>
    /// 
    /// Results of container building and initialization performed by
    /// <see cref="TelrarioHostBuilder"/>.
    /// 
    /// </summary>
    public class BuildOutcome<T> where T: IBaseTelrarioHost
    {
        /// <summary>
        /// Whether everything loaded correctly inside the CLR and the container is good.
        /// If this is false, assume the application is terminated by the Host.
        /// </summary>
        public bool Success { get; init; }
        /// <summary>
        /// Do not check <see cref="Success"/> if this is false. There is no meaning in checking
        /// <see cref="Success"/> if this is false.
        /// </summary>
        public bool InitializationAttempted { get; init; }

        /// <summary>
        /// There is isn't a guarantee you want to check for Success before using this bit of info.
        /// </summary>
        public T Host { get; init; }
    }
}
