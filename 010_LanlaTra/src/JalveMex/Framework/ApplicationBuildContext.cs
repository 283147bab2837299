/*
 * Wraps an ASP.NET Core application builder and its service provider so other code can look up
 * hosting, routing, MVC, static file and session services and inspect the middleware pipeline.
 * InitializeFromApplicationBuilder must run first. It stores the builder and its services and
 * hooks the host's ApplicationStarted signal, which sets HasApplicationStarted and notifies the
 * global build context. Every service lookup goes through GetSingle or GetMany. These throw before
 * initialization, log a trace line when called before start, and turn resolution errors into null
 * or an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DalteNo.Logs;
using JalveMex.Product.Assess.RouteCoverage;
using JalveMex.Reflection;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NLog;

namespace JalveMex.Framework
{
    public class ApplicationBuildContext : IApplicationBuildContext
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ApplicationBuildContext));

        /// <summary>
        /// Set together with _applicationBuilder in InitializeFromApplicationBuilder; both stay
        /// null until then.
        /// </summary>
        private IServiceProvider _applicationServiceProvider;
        // Convenience field to check for IsInitialized, in case it was not initialized using the ctor that creates the IWIM.
        private IApplicationBuilder _applicationBuilder;

        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;
        private readonly IRouterMiddlewareProvider _routerMiddlewareProvider;
        private readonly IMiddlewareComponentsAccessorFactory _middlewareComponentsAccessorFactory;

        /// <summary>
        /// Built lazily on the first GetHostingEnvironment call and reused afterwards.
        /// </summary>
        private IHostEnvironmentWrapper _hostEnvironment;

        /// <summary>
        /// Each instance takes the next value from a process-wide counter, so the first context
        /// created gets 1; within this class the id tags log messages.
        /// </summary>
        public int Id { get; } = ApplicationBuildContextId.GetNextId();

        /// <summary>
        /// The attribute lets the compiler treat both fields as non-null wherever IsInitialized has
        /// been checked as true, which is why GetSingle and GetMany use the provider after that
        /// check.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_applicationServiceProvider), nameof(_applicationBuilder))]
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Set only by OnApplicationStarted; until then service lookups still run, but each one
        /// logs a trace line.
        /// </summary>
        public bool HasApplicationStarted { get; private set; }

        public ApplicationBuildContext(
            IGlobalApplicationBuildContext globalApplicationBuildContext,
            IRouterMiddlewareProvider routerMiddlewareProvider,
            IMiddlewareComponentsAccessorFactory middlewareComponentsAccessorFactory)
        {
            _globalApplicationBuildContext = globalApplicationBuildContext;
            _routerMiddlewareProvider = routerMiddlewareProvider;
            _middlewareComponentsAccessorFactory = middlewareComponentsAccessorFactory;

            Logger.Trace($"Created context '{Id}'.");
        }

        /// <summary>
        /// Must be called before GetSingle, GetMany or any getter built on them, otherwise those
        /// throw InvalidOperationException.
        /// </summary>
        public void InitializeFromApplicationBuilder(IApplicationBuilder applicationBuilder)
        {
            _applicationBuilder = applicationBuilder;
            _applicationServiceProvider = applicationBuilder.ApplicationServices;

            var applicationLifetime = _applicationServiceProvider.GetService<IHostApplicationLifetime>();
            // Without the lifetime service no callback is registered, and HasApplicationStarted
            // stays false unless OnApplicationStarted is called directly.
            if (applicationLifetime != null)
            {
                // CancellationToken.Register runs the callback at once on this thread if the token
                // is already cancelled, so initializing after the host has started calls
                // OnApplicationStarted before IsInitialized is set below.
                applicationLifetime.ApplicationStarted.Register(
                    () =>
                    {
                        OnApplicationStarted();
                    });
            }

            IsInitialized = true;
            Logger.Trace($"Initialized context '{Id}'.");
        }

        public void OnApplicationStarted()
        {
            HasApplicationStarted = true;
            Logger.Trace($"ApplicationStarted has been received for context '{Id}'.");
            // Passes this context so the global build context can act on it once the host reports
            // start.
            _globalApplicationBuildContext.OnApplicationStarted(this);
        }

        public IHostEnvironmentWrapper GetHostingEnvironment()
        {
            // If CreateHostEnvironment throws, nothing is cached and the next call tries again.
            _hostEnvironment = _hostEnvironment ?? CreateHostEnvironment();
            return _hostEnvironment;

            IHostEnvironmentWrapper CreateHostEnvironment()
            {
                // GetSingle returns null both when the service is not registered and when
                // resolving it failed, so both cases end in the exception below.
                var aspnetEnvironment = this.GetSingle<IWebHostEnvironment>();
                if (aspnetEnvironment == null)
                {
                    throw new InvalidOperationException("The required 'IWebHostEnvironment' service is not available.");
                }

                return HostEnvironmentWrapperFactory.Create(aspnetEnvironment);
            }
        }

        public IActionDescriptorCollectionProvider GetActionDescriptorCollectionProvider()
        {
            return this.GetSingle<IActionDescriptorCollectionProvider>();
        }

        public IEnumerable<IOptions<StaticFileOptions>> GetStaticFileOptions()
        {
            // Yields every registered instance with nulls removed, or an empty sequence if
            // resolution fails; the same holds for the other options getters.
            return GetMany<IOptions<StaticFileOptions>>();
        }

        public IEnumerable<IOptions<SessionOptions>> GetSessionOptions()
        {
            return GetMany<IOptions<SessionOptions>>();
        }

        public IApiDescriptionGroupCollectionProvider GetApiExplorer()
        {
            return this.GetSingle<IApiDescriptionGroupCollectionProvider>();
        }

        public IEnumerable<IOptions<RouteOptions>> GetRouteOptions()
        {
            return GetMany<IOptions<RouteOptions>>();
        }

        public IEnumerable<IMiddlewareAccessor> GetRouterMiddleware()
        {
            // Unlike the service getters, this checks the builder directly and returns an empty
            // sequence instead of throwing when the context has not been initialized.
            if (_applicationBuilder == null)
            {
                return Enumerable.Empty<IMiddlewareAccessor>();
            }

            return _routerMiddlewareProvider.GetRouterMiddleware(_applicationBuilder);
        }

        /// <summary>
        /// Obtain the <see cref="StaticFileOptions"/> from any installed specialized Static File Middleware instance.
        /// <remarks>
        /// For performance reasons relies on the fact that M$ uses the wrapped options, which has the Value property.
        /// Otherwise, methods such as <see cref="GetMany"/> would work.
        /// </remarks>
        /// </summary>
        public StaticFileOptions GetMiddlewareStaticFileOptions()
        {
            if (_applicationBuilder == null)
            {
                return null;
            }

            // If the accessor cannot bind to the builder's component list, there is nothing to
            // inspect.
            var middlewareAccessor = _middlewareComponentsAccessorFactory.Create(_applicationBuilder);
            if (!middlewareAccessor.IsFullyBound)
            {
                return null;
            }

            var components = middlewareAccessor.MiddlewareComponents;
            if (components == null)
            {
                return null;
            }

            // Components are checked in pipeline order and the first matching static file
            // middleware wins; any later ones are ignored.
            foreach (var c in components)
            {
                if (!c.IsFullyBound)
                {
                    continue;
                }

                // The comparison uses the full type name string, so a type with any other name,
                // including a subclass, is skipped.
                if (c.Type?.FullName != "Microsoft.AspNetCore.StaticFiles.StaticFileMiddleware")
                {
                    continue;
                }

                if (c.Args == null || c.Args.Length == 0)
                {
                    continue;
                }

                // An options object of any other IOptions implementation fails this pattern, so
                // its options are not returned.
                if (c.Args[0] is OptionsWrapper<StaticFileOptions> wrapped && wrapped?.Value != null)
                {
                    return wrapped.Value;
                }
            }

            // Null here means no usable static file middleware was found, not necessarily that
            // none is installed.
            return null;
        }

        public IMiddlewareComponentsAccessor GetMiddlewareComponentsAccessor()
        {
            if (_applicationBuilder == null)
            {
                return null;
            }

            return _middlewareComponentsAccessorFactory.Create(_applicationBuilder);
        }

        public object GetSingle(Type type)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("ApplicationBuildContext must be initialized before use.");
            }
            // Lookups before start still go ahead; only a trace line records them.
            if (!HasApplicationStarted)
            {
                Logger.Trace($"Access for '{type.FullName}' to '{Id}' occurred before ApplicationStarted, ensure this call is safe.");
            }

            try
            {
                // An unregistered type yields null here without reaching the catch block.
                return _applicationServiceProvider.GetService(type);
            }
            catch (Exception e)
            {
                // Safe to ignore
                Logger.Debug(e, $"Failed to resolve service of type " +
                                $"{type.FullName} " +
                                $"from the {nameof(IServiceProvider)} " +
                                $"using the context named '{Id}'.");

                // Callers therefore cannot tell a failed resolution from a missing registration.
                return null;
            }
        }
        public IEnumerable<object> GetMany(Type type)
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("ApplicationBuildContext must be initialized before use.");
            }
            if (!HasApplicationStarted)
            {
                Logger.Trace($"Access for '{type.FullName}' to '{Id}' occurred before ApplicationStarted, ensure this call is safe.");
            }

            try
            {
                // The null filter and the cast run only when the caller enumerates the result.
                var services = _applicationServiceProvider?.GetServices(type).Where(x => x != null).Cast<object>();
                return services ?? Enumerable.Empty<object>();
            }
            catch (Exception e)
            {
                // Safe to ignore
                Logger.Debug(e, $"Failed to resolve service of type " +
                                $"{type.FullName} " +
                                $"from the {nameof(IServiceProvider)} " +
                                $"using the context named '{Id}'.");

                return Enumerable.Empty<object>();
            }
        }

        /// <summary>
        /// Casting a null result to T yields null for the interface types used in this class.
        /// </summary>
        private T GetSingle<T>() => (T)GetSingle(typeof(T));
        private IEnumerable<T> GetMany<T>() => GetMany(typeof(T)).Cast<T>();

        private static class ApplicationBuildContextId
        {
            private static int _lastId;

            public static int GetNextId()
            {
                // Interlocked.Increment keeps ids unique when contexts are created on several
                // threads at once.
                return System.Threading.Interlocked.Increment(ref _lastId);
            }
        }
    }
}
