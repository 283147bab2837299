using System;
using System.Collections.Generic;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace JalveMex
{
    /// <summary>
    /// Defines build context that is available per pipeline/app builder invocation. They provide the ability to access
    /// app specific configurations. So a single pipeline build context is related to only one app instance.
    /// </summary>
    public interface IApplicationBuildContext
    {
        /// <summary>
        /// IsInitialized reports whether the build context has been initialized from an application
        /// builder.
        /// </summary>
        bool IsInitialized { get; }

        bool HasFirstRequest { get; }

        [Obsolete("This property should not be accesses directly, there should be a method created.")]
        IApplicationBuilder ApplicationBuilder { get; }

        /// <summary>
        /// Binds this context to one application builder, and so to one application's services.
        /// </summary>
        void InitializeFromApplicationBuilder(IApplicationBuilder applicationBuilder);
        /// <summary>
        /// Called for each request to this application.
        /// </summary>
        void OnApplicationRequest();
        IHostEnvironmentWrapper GetHostingEnvironment();
        IActionDescriptorCollectionProvider GetActionDescriptorCollectionProvider();
        IEnumerable<IOptions<StaticFileOptions>> GetStaticFileOptions();
        IEnumerable<IOptions<SessionOptions>> GetSessionOptions();
        IApiDescriptionGroupCollectionProvider GetApiExplorer();
        IEnumerable<IOptions<RouteOptions>> GetRouteOptions();
        /// <summary>
        /// GetSingle resolves one service of the given type from the application's services, and
        /// GetMany resolves all of them.
        /// </summary>
        object GetSingle(Type type);
        IEnumerable<object> GetMany(Type type);
    }
}
