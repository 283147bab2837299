/*
 * Resolves framework services such as the hosting environment, action descriptors, the API
 * explorer and option sets from the service provider of one application builder. A context is
 * built with a global context, must receive a builder through InitializeFromApplicationBuilder
 * before any lookup, and reports every request back to the global context. The typed accessors
 * pass through generic helpers into GetSingle and GetMany. Those throw when uninitialized, log at
 * trace level when used before the first request, and turn resolution failures into null or an
 * empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NLog;
using DalteNo.Logs;
using JalveMex.Utilities;

namespace JalveMex
{
    public class ApplicationBuildContext : IApplicationBuildContext
    {
        #region Fields

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ApplicationBuildContext));

        private static class ApplicationBuildContextId
        {
            private static int _lastId;
            /// <summary>
            /// Shared by all instances; Interlocked.Increment gives distinct ids even under
            /// concurrent construction, starting at 1.
            /// </summary>
            public static int GetNextId()
            {
                return Interlocked.Increment(ref _lastId);
            }
        }

        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;

        private IServiceProvider _applicationServiceProvider;
        private IApplicationBuilder _applicationBuilder;
        private IHostEnvironmentWrapper _hostEnvironment;

        #endregion

        #region Properties

        /// <summary>
        /// Assigned once per instance and used only to tag log messages.
        /// </summary>
        public int Id { get; } = ApplicationBuildContextId.GetNextId();

        // state
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Set only by OnApplicationRequest and never reset, so it stays true after the first
        /// request.
        /// </summary>
        public bool HasFirstRequest { get; private set; }

        public IApplicationBuilder ApplicationBuilder
        {
            get
            {
                // Throws instead of returning null so that misuse before initialization surfaces
                // early.
                if (!IsInitialized)
                {
                    throw new InvalidOperationException("ApplicationBuildContext must be initialized before accessing ApplicationBuilder.");
                }
                return _applicationBuilder;
            }
        }

        #endregion

        #region Initialization

        public ApplicationBuildContext(IGlobalApplicationBuildContext globalApplicationBuildContext)
        {
            _globalApplicationBuildContext = globalApplicationBuildContext;
            Logger.Trace($"Created context '{Id}'.");
        }

        public void InitializeFromApplicationBuilder(IApplicationBuilder applicationBuilder)
        {
            _applicationBuilder = applicationBuilder;
            // Captures the provider once; calling this again replaces both the builder and the
            // provider.
            _applicationServiceProvider = applicationBuilder.ApplicationServices;
            IsInitialized = true;
            Logger.Trace($"Initialized context '{Id}'.");
        }

        public void OnApplicationRequest()
        {
            // The trace message appears only for the first request, but the global context below
            // is notified on every request.
            if (!HasFirstRequest)
            {
                HasFirstRequest = true;
                Logger.Trace($"First request has been seen for context '{Id}'.");
            }
            _globalApplicationBuildContext.OnApplicationRequest(this);
        }

        #endregion

        #region Api

        public IHostEnvironmentWrapper GetHostingEnvironment()
        {
            // Resolved on every call, so this throws when uninitialized even after the wrapper is
            // cached.
            var webHostEnvironment = GetSingle<IWebHostEnvironment>();
            // Caches the wrapper on first use; later calls return the same instance and ignore the
            // newly resolved environment.
            return _hostEnvironment ?? (_hostEnvironment = HostEnvironmentWrapperFactory.Create(webHostEnvironment));
        }

        public IActionDescriptorCollectionProvider GetActionDescriptorCollectionProvider()
        {
            return GetSingle<IActionDescriptorCollectionProvider>();
        }

        public IEnumerable<IOptions<StaticFileOptions>> GetStaticFileOptions()
        {
            return GetMany<IOptions<StaticFileOptions>>();
        }

        public IEnumerable<IOptions<SessionOptions>> GetSessionOptions()
        {
            return GetMany<IOptions<SessionOptions>>();
        }

        public IApiDescriptionGroupCollectionProvider GetApiExplorer()
        {
            return GetSingle<IApiDescriptionGroupCollectionProvider>();
        }

        public IEnumerable<IOptions<RouteOptions>> GetRouteOptions()
        {
            return GetMany<IOptions<RouteOptions>>();
        }

        #endregion

        #region Core

        public object GetSingle(Type type)
        {
            // Initialized?
            if (!IsInitialized)
            {
                throw new InvalidOperationException("ApplicationBuildContext must be initialize before use.");
            }

            // First request?
            if (!HasFirstRequest)
            {
                Logger.Trace($"Access for '{type.FullName}' to '{Id}' occurred before the first request, ensure this call is safe.");
            }

            try
            {
                // Any exception from the provider is logged at debug level and swallowed, so a
                // caller cannot tell a failure from an unregistered service.
                return _applicationServiceProvider?.GetService(type);
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, $"Failed to resolve service of type {type.FullName} " +
                            $"from the {nameof(IServiceProvider)} using the context named '{Id}'.");
                return null;
            }
        }

        public IEnumerable<object> GetMany(Type type)
        {
            // Initialized?
            if (!IsInitialized)
            {
                throw new InvalidOperationException("ApplicationBuildContext must be initialize before use.");
            }

            // First request?
            if (!HasFirstRequest)
            {
                Logger.Trace($"Access for '{type.FullName}' to '{Id}' occurred before the first request, ensure this call is safe.");
            }

            try
            {
                // GetServices returns an empty sequence when nothing is registered; failures fall
                // back to an empty sequence as well.
                return _applicationServiceProvider.GetServices(type);
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, $"Failed to resolve service of type {type.FullName} " +
                                        $"from the {nameof(IServiceProvider)} using the context named '{Id}'.");
                return Enumerable.Empty<object>();
            }
        }

        #endregion

        #region Helpers

        private T GetSingle<T>()
        {
            // A null result casts to null for the reference types requested here; a value type
            // would throw instead.
            return (T)GetSingle(typeof(T));
        }

        private IEnumerable<T> GetMany<T>()
        {
            // Cast is lazy, so an element that is not a T throws on enumeration, outside the try
            // block in GetMany.
            return GetMany(typeof(T)).Cast<T>();
        }

        #endregion

    }
}
