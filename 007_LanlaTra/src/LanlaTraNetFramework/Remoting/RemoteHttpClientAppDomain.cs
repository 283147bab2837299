/*
 * Lazily creates one isolated AppDomain per instance on first use and runs cross-domain callbacks
 * inside it. Dispose unloads that domain. After Dispose, the _isUnloaded flag makes DoCallBack
 * refuse further use. A callback failure is logged at trace level and rethrown unchanged, so
 * callers see the original exception.
 */
using DalteNo.Logs;
using NLog;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace LanlaTraNetFramework.Remoting
{
    /// <remarks>
    /// We implement IRemoteHttpClientAppDomain in order to make the entire construct IoC-compatible.
    /// </remarks>
    public class RemoteHttpClientAppDomain : IRemoteHttpClientAppDomain, IDisposable
    {
        private const string AppDomainNamePrefix = "Telrario.HttpClient.";

        private readonly Lazy<AppDomain> _appDomainCache;

        private bool _isUnloaded;

        private static readonly ILogger Logger = NLogManager.CreateLogger("RemoteHttpClientAppDomain");

        public AppDomain AppDomain => _appDomainCache.Value;

        public RemoteHttpClientAppDomain()
        {
            // ExecutionAndPublication lets only one thread run AppDomainFactory. Concurrent first
            // callers wait and receive the same domain, so an instance never creates more than
            // one.
            _appDomainCache = new Lazy<AppDomain>(valueFactory: AppDomainFactory, mode: LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public void DoCallBack(CrossAppDomainDelegate callback)
        {
            if (_isUnloaded)
            {
                throw new InvalidOperationException($"AppDomain is unloaded and cannot be used again.");
            }

            AppDomain appDomain = _appDomainCache.Value;

            Logger.Trace($"Remoting into App Domain '{appDomain.FriendlyName}' using callback '{callback.GetType()}'.");

            try
            {
                appDomain.DoCallBack(callback);
            }
            catch(Exception e)
            {
                Logger.Trace(e, $"Remoting failed during callback.");
                throw;
            }
        }

        private static AppDomain AppDomainFactory()
        {
            // The new domain probes for assemblies in the directory holding this assembly, so
            // types used by callbacks resolve from the same place.
            AppDomainSetup appDomainSetup = new AppDomainSetup()
            {
                DisallowBindingRedirects = true,
                ApplicationBase =  Path.GetDirectoryName(typeof(RemoteHttpClientAppDomain).Assembly.ManifestModule.FullyQualifiedName),
                TargetFrameworkName = ".NETFramework, Version = v4.7.1"
            };

            // A fresh GUID after the prefix gives every created domain a distinct friendly name.
            AppDomain appDomain = AppDomain.CreateDomain($"{AppDomainNamePrefix}{Guid.NewGuid()}", null, appDomainSetup);

            Logger.Debug($"App Domain '{appDomain.FriendlyName}' was created.");

            return appDomain;
        }

        public void Dispose()
        {
            // IsValueCreated avoids creating a domain only to unload it. The flag turns a second
            // Dispose into a no-op.
            if(_appDomainCache.IsValueCreated && !_isUnloaded)
            {
                // The flag is set before Unload, so a failing Unload is not retried by a later
                // Dispose.
                _isUnloaded = true;

                AppDomain appDomain = _appDomainCache.Value;

                Logger.Debug($"App Domain '{appDomain.FriendlyName}' is being uploaded.");

                AppDomain.Unload(appDomain);
            }
        }
    }
}
