/*
 * Implements ITeamServerClient on top of a RestEase IRequester, turning each interface call into a
 * RequestInfo that the requester sends. Every method follows the same order: it resolves and
 * caches the interface MethodInfo on first use, then builds a RequestInfo from the HTTP method,
 * the path template and that MethodInfo. It then allows any status code, attaches the three header
 * properties, fills the five path placeholders, sets the body where there is one, and hands the
 * request to the requester. The MethodInfo caches are static and shared by all instances, while
 * the header values and the requester belong to one instance.
 */
using Telrario.TeamServer.Clients.TeamServer.Models;
using Telrario.TeamServer.ResponseProcessor;
using System;
using System.Net.Http;
using Telrario.TeamServer.RestEase;
using System.Threading.Tasks;

namespace Telrario.TeamServer.Clients.TeamServer.RestEaseGeneratedTypes
{
    /// <summary>
    /// Hidden from IntelliSense, so callers see and use only the interface.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
// ReSharper disable All
    internal class Implementation_1_ITeamServerClient : global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient, global::System.IDisposable
    {
        /// <summary>
        /// Sends every request built here; it is set once in the constructor and disposed together
        /// with this object.
        /// </summary>
        private readonly global::RestEase.IRequester requester;
        /// <summary>
        /// Per-method MethodInfo caches, static and filled lazily on the first call of their
        /// method; the null check is not locked, so concurrent first calls may each build the value
        /// and store the same method.
        /// </summary>
        private static global::System.Reflection.MethodInfo methodInfo_RouteObserved;
        private static global::System.Reflection.MethodInfo methodInfo_ApplicationInventory;
        private static global::System.Reflection.MethodInfo methodInfo_LibraryUsage;
        private static global::System.Reflection.MethodInfo methodInfo_Heartbeat;
        private static global::System.Reflection.MethodInfo methodInfo_EffectiveConfig;

        /// <summary>
        /// Marked obsolete as an error, so writing new Implementation_1_ITeamServerClient in code
        /// fails to compile; instances are meant to come from
        /// RestClient.For&lt;ITeamServerClient&gt;, which supplies the requester.
        /// </summary>
        [global::System.ObsoleteAttribute("Do not use this type directly. Use RestClient.For<ITeamServerClient>(...)", true)]
        public Implementation_1_ITeamServerClient(global::RestEase.IRequester requester)
        {
            // The requester is not checked for null here; a null one fails only when a method or
            // Dispose uses it.
            this.requester = requester;
        }

        /// <summary>
        /// Plain auto-properties backing the header attributes; setting them sends nothing, and
        /// they are read each time a request is built.
        /// </summary>
        public string UserAgent { get; set; }

        public string ApiKey { get; set; }

        public string Authorization { get; set; }

        /// <summary>
        /// Posts one observed route; the returned task comes straight from the requester and is not
        /// awaited here, so a failure surfaces when the caller awaits it.
        /// </summary>
        public global::System.Threading.Tasks.Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> RouteObserved(string serverHostName, string serverPath, string serverType, string appLanguage, string appName, ObservedRoute body)
        {
            // Resolved once per process; later calls skip straight to building the request.
            if (methodInfo_RouteObserved == null)
            {
                // Builds the expression x => x.RouteObserved(null, null, null, null, null, null)
                // purely to identify the interface method; it is never compiled or run.
                var x = global::System.Linq.Expressions.Expression.Parameter(typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient), "x");
                // GetMethod picks the overload by name and by the exact parameter types in order,
                // so these types must follow the interface signature; if they drift, GetMethod
                // returns null and Expression.Call throws. The typed null constants only satisfy
                // the call's parameter types.
                var methodCallExpression = global::System.Linq.Expressions.Expression.Call((global::System.Linq.Expressions.Expression)x, typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient).GetMethod("RouteObserved", new[] { typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(ObservedRoute) }), new global::System.Linq.Expressions.Expression[] { global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(global::Telrario.TeamServer.Clients.TeamServer.Models.ObservedRoute)) });
                // The lambda's delegate type must name the method's exact return type; otherwise
                // Expression.Lambda rejects the body with an ArgumentException.
                var lambda = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient, global::System.Threading.Tasks.Task<global::Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<global::Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>>>>(methodCallExpression, new[] { x });
                // RestEase's helper reads the called method out of the lambda body and returns its
                // MethodInfo, which the request then carries.
                methodInfo_RouteObserved = global::RestEase.Implementation.ImplementationHelpers.GetInterfaceMethodInfo(lambda);
            }

            // The template placeholders are replaced by the path parameters added below; the
            // method and template match the Post attribute on the interface.
            var requestInfo = new global::RestEase.Implementation.RequestInfo(global::System.Net.Http.HttpMethod.Post, "agents/v1.0/routes/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/observed", methodInfo_RouteObserved);

            // Mirrors the interface-level AllowAnyStatusCode, so error statuses come back inside
            // the response instead of as an exception.
            requestInfo.AllowAnyStatusCode = true;
            // Header values are taken from the properties at this moment; the two trailing
            // defaults leave the optional arguments unset.
            requestInfo.AddPropertyHeader<global::System.String>("User-Agent", UserAgent, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("API-Key", ApiKey, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("Authorization", Authorization, default, default);
            // Each name must equal a placeholder in the template. The final true URL-encodes the
            // value, so a serverPath of /shop is sent as %2Fshop and stays a single segment.
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverHostName", serverHostName, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverPath", serverPath, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverType", serverType, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appLanguage", appLanguage, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appName", appName, default, true);
            // The body is serialized by the requester's request body serializer; with RestEase's
            // default, a JSON serializer built on Newtonsoft.Json, the JsonProperty names on
            // ObservedRoute become the field names.
            requestInfo.SetBodyParameterInfo<Telrario.TeamServer.Clients.TeamServer.Models.ObservedRoute>(global::RestEase.BodySerializationMethod.Serialized, body);
            // The requester sends the request and deserializes the reply into the response wrapper
            // type given here.
            return requester.RequestAsync<RestEaseTeamServerResponse<TeamServerBaseResponse>>(requestInfo);
        }

        /// <summary>
        /// Posts the application inventory; the steps match RouteObserved, with its own cached
        /// MethodInfo and the inventory path.
        /// </summary>
        public global::System.Threading.Tasks.Task<Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>> ApplicationInventory(string serverHostName, string serverPath, string serverType, string appLanguage, string appName, Models.ApplicationInventory body)
        {
            // Checked independently of the other caches, so each method pays the reflection cost
            // only on its own first call.
            if (methodInfo_ApplicationInventory == null)
            {
                var x = global::System.Linq.Expressions.Expression.Parameter(typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient), "x");
                // As in RouteObserved, only the body type in this array differs; it must stay in
                // step with the interface parameter.
                var methodCallExpression = global::System.Linq.Expressions.Expression.Call((global::System.Linq.Expressions.Expression)x, typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient).GetMethod("ApplicationInventory", new[] { typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::Telrario.TeamServer.Clients.TeamServer.Models.ApplicationInventory) }), new global::System.Linq.Expressions.Expression[] { global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(global::Telrario.TeamServer.Clients.TeamServer.Models.ApplicationInventory)) });
                var lambda = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient, global::System.Threading.Tasks.Task<global::Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<global::Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>>>>(methodCallExpression, new[] { x });
                methodInfo_ApplicationInventory = global::RestEase.Implementation.ImplementationHelpers.GetInterfaceMethodInfo(lambda);
            }

            // Inventory goes to the applications path rather than the routes path used by
            // RouteObserved.
            var requestInfo = new global::RestEase.Implementation.RequestInfo(global::System.Net.Http.HttpMethod.Post, "agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/inventory", methodInfo_ApplicationInventory);

            // Every request built in this class sets this flag and the same three headers; a new
            // method must do the same to match the others.
            requestInfo.AllowAnyStatusCode = true;
            requestInfo.AddPropertyHeader<global::System.String>("User-Agent", UserAgent, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("API-Key", ApiKey, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("Authorization", Authorization, default, default);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverHostName", serverHostName, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverPath", serverPath, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverType", serverType, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appLanguage", appLanguage, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appName", appName, default, true);
            // The inventory body, including its full route list, is serialized in one piece into
            // the request.
            requestInfo.SetBodyParameterInfo<Telrario.TeamServer.Clients.TeamServer.Models.ApplicationInventory>(global::RestEase.BodySerializationMethod.Serialized, body);
            return requester.RequestAsync<RestEaseTeamServerResponse<TeamServerBaseResponse>>(requestInfo);
        }

        /// <summary>
        /// Posts library usage observations; the body's Observations list is required but may be
        /// empty.
        /// </summary>
        public global::System.Threading.Tasks.Task<Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>> LibraryUsage(string serverHostName, string serverPath, string serverType, string appLanguage, string appName, Telrario.TeamServer.Clients.TeamServer.Models.ObservedLibraryUsageReport body)
        {
            if (methodInfo_LibraryUsage == null)
            {
                var x = global::System.Linq.Expressions.Expression.Parameter(typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient), "x");
                // Six parameter types here, five strings and the report, for the six-argument
                // interface method.
                var methodCallExpression = global::System.Linq.Expressions.Expression.Call((global::System.Linq.Expressions.Expression)x, typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient).GetMethod("LibraryUsage", new[] { typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::Telrario.TeamServer.Clients.TeamServer.Models.ObservedLibraryUsageReport) }), new global::System.Linq.Expressions.Expression[] { global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(global::Telrario.TeamServer.Clients.TeamServer.Models.ObservedLibraryUsageReport)) });
                var lambda = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient, global::System.Threading.Tasks.Task<global::Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<global::Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>>>>(methodCallExpression, new[] { x });
                methodInfo_LibraryUsage = global::RestEase.Implementation.ImplementationHelpers.GetInterfaceMethodInfo(lambda);
            }

            // The library-usage path shares the applications prefix with inventory, heartbeat and
            // effective-config.
            var requestInfo = new global::RestEase.Implementation.RequestInfo(global::System.Net.Http.HttpMethod.Post, "agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/library-usage", methodInfo_LibraryUsage);

            requestInfo.AllowAnyStatusCode = true;
            requestInfo.AddPropertyHeader<global::System.String>("User-Agent", UserAgent, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("API-Key", ApiKey, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("Authorization", Authorization, default, default);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverHostName", serverHostName, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverPath", serverPath, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverType", serverType, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appLanguage", appLanguage, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appName", appName, default, true);
            // Only the body type differs from the inventory request; headers and path are built
            // the same way.
            requestInfo.SetBodyParameterInfo<Telrario.TeamServer.Clients.TeamServer.Models.ObservedLibraryUsageReport>(global::RestEase.BodySerializationMethod.Serialized, body);
            return requester.RequestAsync<RestEaseTeamServerResponse<TeamServerBaseResponse>>(requestInfo);
        }

        /// <summary>
        /// Posts a heartbeat with no body, so the request carries only headers and path.
        /// </summary>
        public global::System.Threading.Tasks.Task<Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>> Heartbeat(string serverHostName, string serverPath, string serverType, string appLanguage, string appName)
        {
            // As elsewhere, the field is assigned only at the end of this block, so a failure
            // inside it leaves the field null and the next call tries again.
            if (methodInfo_Heartbeat == null)
            {
                var x = global::System.Linq.Expressions.Expression.Parameter(typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient), "x");
                // Only five string parameter types and five null constants, matching the bodyless
                // interface signature; an extra type here would make GetMethod find nothing.
                var methodCallExpression = global::System.Linq.Expressions.Expression.Call((global::System.Linq.Expressions.Expression)x, typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient).GetMethod("Heartbeat", new[] { typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String) }), new global::System.Linq.Expressions.Expression[] { global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)) });
                var lambda = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient, global::System.Threading.Tasks.Task<global::Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<global::Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>>>>(methodCallExpression, new[] { x });
                methodInfo_Heartbeat = global::RestEase.Implementation.ImplementationHelpers.GetInterfaceMethodInfo(lambda);
            }

            // Still a POST even though there is no body to send.
            var requestInfo = new global::RestEase.Implementation.RequestInfo(global::System.Net.Http.HttpMethod.Post, "agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/heartbeat", methodInfo_Heartbeat);

            requestInfo.AllowAnyStatusCode = true;
            requestInfo.AddPropertyHeader<global::System.String>("User-Agent", UserAgent, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("API-Key", ApiKey, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("Authorization", Authorization, default, default);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverHostName", serverHostName, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverPath", serverPath, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverType", serverType, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appLanguage", appLanguage, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appName", appName, default, true);
            // No SetBodyParameterInfo call precedes this, which is what makes the heartbeat
            // bodyless.
            return requester.RequestAsync<RestEaseTeamServerResponse<TeamServerBaseResponse>>(requestInfo);
        }

        /// <summary>
        /// Sends the effective-config report; the only method here that issues a PUT.
        /// </summary>
        public global::System.Threading.Tasks.Task<Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>> EffectiveConfig(string serverHostName, string serverPath, string serverType, string appLanguage, string appName, Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig.AgentEffectiveConfigReport body)
        {
            // Same lazy resolution as the other methods, cached in its own static field.
            if (methodInfo_EffectiveConfig == null)
            {
                var x = global::System.Linq.Expressions.Expression.Parameter(typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient), "x");
                var methodCallExpression = global::System.Linq.Expressions.Expression.Call((global::System.Linq.Expressions.Expression)x, typeof(global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient).GetMethod("EffectiveConfig", new[] { typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig.AgentEffectiveConfigReport) }), new global::System.Linq.Expressions.Expression[] { global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(string)), global::System.Linq.Expressions.Expression.Constant(null, typeof(global::Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig.AgentEffectiveConfigReport)) });
                var lambda = global::System.Linq.Expressions.Expression.Lambda<global::System.Func<global::Telrario.TeamServer.Clients.TeamServer.ITeamServerClient, global::System.Threading.Tasks.Task<global::Telrario.TeamServer.RestEase.RestEaseTeamServerResponse<global::Telrario.TeamServer.ResponseProcessor.TeamServerBaseResponse>>>>(methodCallExpression, new[] { x });
                methodInfo_EffectiveConfig = global::RestEase.Implementation.ImplementationHelpers.GetInterfaceMethodInfo(lambda);
            }

            // HttpMethod.Put matches the Put attribute on the interface; the path ends in
            // effective-config under the applications prefix.
            var requestInfo = new global::RestEase.Implementation.RequestInfo(global::System.Net.Http.HttpMethod.Put, "agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/effective-config", methodInfo_EffectiveConfig);

            requestInfo.AllowAnyStatusCode = true;
            requestInfo.AddPropertyHeader<global::System.String>("User-Agent", UserAgent, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("API-Key", ApiKey, default, default);
            requestInfo.AddPropertyHeader<global::System.String>("Authorization", Authorization, default, default);
            // The five path values come straight from the caller, with no validation in this
            // method.
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverHostName", serverHostName, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverPath", serverPath, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "serverType", serverType, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appLanguage", appLanguage, default, true);
            requestInfo.AddPathParameter<global::System.String>(global::RestEase.PathSerializationMethod.Serialized, "appName", appName, default, true);
            // The whole report, creation time and nested configuration collections, is serialized
            // as one body.
            requestInfo.SetBodyParameterInfo<Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig.AgentEffectiveConfigReport>(global::RestEase.BodySerializationMethod.Serialized, body);
            return requester.RequestAsync<RestEaseTeamServerResponse<TeamServerBaseResponse>>(requestInfo);
        }

        /// <summary>
        /// Explicit implementation, so Dispose is reachable only through an IDisposable reference,
        /// for example a using over the client cast to IDisposable.
        /// </summary>
        void global::System.IDisposable.Dispose()
        {
            // Disposes the requester passed to the constructor; this object owns it, and it must
            // not be used after this call.
            requester.Dispose();
        }
    }
}
