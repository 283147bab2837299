/*
 * Builds the process-wide host once. The first caller of InitializeOnce may wait for a debugger,
 * configures logging, builds and seals a DryIoc container, and publishes it through
 * DependencyInjection. It then resolves the host and runs its Initialize. Later calls skip all of
 * that and get the stored outcome. Any exception during setup is logged and recorded as a finished
 * but failed initialization, so it is not retried.
 */
using DalteNo.DryIoc.Extensions;
using DalteNo.Logs;
using LanlaTra.Utilities;
using DryIoc;
using System;

namespace LanlaTra
{
    public static class TelrarioHostBuilder
    {
        private static readonly object syncLock = new object();
        private static readonly DebuggerHelper _debuggerHelper = new DebuggerHelper();
        private static bool _hasBeenInitialized;
        private static bool _initializeSucceeded;
        private static IBaseTelrarioHost _host;

        public static BuildOutcome<T> InitializeOnce<T>(Action<IContainer> resolverConfig) where T : class, IBaseTelrarioHost
        {
            // The flag is checked outside and again inside the lock, so later callers skip locking
            // while concurrent first callers still run setup only once.
            if (!_hasBeenInitialized)
            {
                lock (syncLock)
                {
                    if (!_hasBeenInitialized)
                    {
                        try
                        {
                            _debuggerHelper.WaitForAttach();

                            NLogManager.ConfigureMemoryBufferingAndReload();

                            var container = new Container().WithTelrarioConventions();
                            container.Register<T>(reuse: Reuse.Singleton);
                            container.RegisterDelegate<IBaseTelrarioHost>((rc) => rc.Resolve<T>());

                            // Do some additional configuration of the container. For example register third party services.
                            resolverConfig(container);

                            // The container is sealed before it is published and before the host
                            // is resolved, so no later registration is accepted.
                            container = container.WithNoMoreRegistrationAllowed();
                            DependencyInjection.UnsealedContainer = container;

                            _host = container.Resolve<T>(IfUnresolved.Throw);
                            _initializeSucceeded = _host.Initialize();
                            _hasBeenInitialized = true;
                        }
                        catch (Exception e)
                        {
                            var message = $"A handled exception during Telrario Sensor initialization. Application startup will occur without LanlaTra loaded, " +
                                $"the application will not be analyzed. {e}";
                            Console.WriteLine(message);
                            Logging.LogError(message);
                            _initializeSucceeded = false;
                            _hasBeenInitialized = true;
                        }
                    }
                }
            }

            // After a failure Host may be null, or resolved but not initialized, so callers must
            // check Success first.
            return new BuildOutcome<T> { Success = _initializeSucceeded, Host = (T)_host };
        }
    }
}
