/*
 * Builds the DI container and the host once per process, under a lock, and caches the outcome for
 * every later call. The build order is: optional wait for a debugger, NLog buffering setup, the
 * container with its conventions, registration of T as a singleton under two service types, the
 * caller's registrations, then sealing. After that the container is published to
 * DependencyInjection, and the host is resolved and initialized. Exceptions are caught, so the
 * application starts without the sensors instead of failing.
 */
using DalteNo.DryIoc.Extensions;
using DalteNo.Logs;
using LanlaTra.Utilities;
using System;
using DryIoc;
using DependencyInjection = LanlaTra.DependencyInjection;

namespace LanlaTra
{
    public static class TelrarioHostBuilder
    {
        private static readonly object Lock = new object();
        private static bool _initialized;
        private static bool _initializedSuccessfully;
        private static IBaseTelrarioHost _host;

        private static readonly DebuggerHelper DebuggerHelper = new DebuggerHelper();

        public static BuildOutcome<T> InitializeOnce<T>(Action<IContainer> resolverConfig)
            where T : class, IBaseTelrarioHost
        {
            // Double-checked: the outer test skips the lock after the first call, and the inner
            // test makes sure only one thread builds.
            if (!_initialized)
            {
                lock (TelrarioHostBuilder.Lock)
                {
                    if (!_initialized)
                    {
                        try
                        {
                            TelrarioHostBuilder.DebuggerHelper.WaitForAttach();

                            NLogManager.ConfigureMemoryBufferingAndReload();

                            var container = new Container()
                                .WithTelrarioConventions();
                            container.Register<T>(Reuse.Singleton);
                            // IBaseTelrarioHost resolves to the same singleton T, so both service
                            // types share one host.
                            container.RegisterDelegate<IBaseTelrarioHost>(x => (IBaseTelrarioHost)x.Resolve<T>());


                            // Caller registrations must happen here, before the next line seals
                            // the container against further registrations.
                            resolverConfig(container);
                            container = container.WithNoMoreRegistrationAllowed();
                            // Published before Initialize, so code running during host
                            // initialization can reach the container through
                            // DependencyInjection.Container.
                            DependencyInjection.UnsealedContainer = container;


                            // This call here is where most of the real work of the constructor happens.
                            _host = container.Resolve<T>();
                            _initializedSuccessfully = _host.Initialize();
                            // A false result from Initialize still counts as done, so later calls
                            // never retry.
                            _initialized = true;
                        }
                        catch (Exception e)
                        {
                            string message =
                                $"A handled exception during Telrario Sensor initialization. Application startup will occur without LanlaTra loaded, " +
                                $"the application will not be analyzed. {e}";
                            Console.WriteLine(message);
                            Logging.LogError(message);
                            _initializedSuccessfully = false;
                            // Exceptions also mark the build as done; later calls return Success
                            // false and whatever _host held when the failure happened, possibly
                            // null.
                            _initialized = true;
                        }
                    }
                }
            }

            return new BuildOutcome<T>
            {
                Success = _initializedSuccessfully,
                Host = (T)_host
            };
        }
    }

    /// <summary>
    /// Result returned by InitializeOnce; Success reflects the host's Initialize result, or false
    /// if an exception was caught.
    /// </summary>
    public class BuildOutcome<T> where T : IBaseTelrarioHost
    {
        public bool Success { get; set; }
        public T Host { get; set; }
    }
}
