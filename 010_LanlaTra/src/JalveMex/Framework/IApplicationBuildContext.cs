/*
 * Describes one discovered ASP.NET Core application build, identified by an integer Id. Its
 * members cover initialization from an IApplicationBuilder and a started notification, and each
 * has a status flag. The remaining getters return the hosting environment, MVC action descriptors,
 * the API explorer, and the routing, static file and session options. Further getters return
 * middleware accessors. GetSingle and GetMany resolve arbitrary objects by type, returning one
 * object or a sequence.
 */
using System;
using System.Collections.Generic;
using JalveMex.Reflection;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace JalveMex.Framework
{
    public interface IApplicationBuildContext
    {
        int Id { get; }
        bool IsInitialized { get; }
        bool HasApplicationStarted { get; }
        void InitializeFromApplicationBuilder(IApplicationBuilder applicationBuilder);
        void OnApplicationStarted();

        IHostEnvironmentWrapper GetHostingEnvironment();

        IActionDescriptorCollectionProvider GetActionDescriptorCollectionProvider();
        IEnumerable<IOptions<StaticFileOptions>> GetStaticFileOptions();
        IEnumerable<IOptions<SessionOptions>> GetSessionOptions();
        IApiDescriptionGroupCollectionProvider GetApiExplorer();
        IEnumerable<IOptions<RouteOptions>> GetRouteOptions();
        IEnumerable<IMiddlewareAccessor> GetRouterMiddleware();
        StaticFileOptions GetMiddlewareStaticFileOptions();
        IMiddlewareComponentsAccessor GetMiddlewareComponentsAccessor();

        object GetSingle(Type type);
        IEnumerable<object> GetMany(Type type);
    }
}
