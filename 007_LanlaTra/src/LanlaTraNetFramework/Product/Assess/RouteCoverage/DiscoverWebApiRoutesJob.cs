/*
 * Background job that waits until the Web API configuration publisher reports ready, then runs
 * route discovery once against its HttpConfiguration and stores any routes found in the
 * discovered-route repository. Once a run gets past the readiness check, it suppresses further
 * runs whether it succeeds or throws, so discovery is not retried until restart. The private
 * helpers support discovery. One formats an action signature from an API description, and one
 * normalizes a relative URL. Another builds a diagnostic description of an assembly, and the last
 * emits at runtime an ApiExplorer subclass that explores every controller and action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Utilities.Reflection;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;
using LanlaTraNetFramework.Utilities;
using NLog;

namespace LanlaTraNetFramework.Product.Assess.RouteCoverage
{
    public partial class DiscoverWebApiRoutesJob : IBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("DiscoverWebApiRoutes");

        /// <summary>
        /// Run interval reported to the job scheduler; runs only repeat while the publisher is not
        /// ready, because every run past that check suppresses further execution.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IWebApiConfigurationPublisher _publisher;
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        private readonly IObjectAccessorFactory _objectAccessorFactory;

        public string Name => "DiscoverWebApiRoutesJob";

        public DiscoverWebApiRoutesJob(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IWebApiConfigurationPublisher publisher,
            IRouteSignatureBuilder routeSignatureBuilder,
            IObjectAccessorFactory objectAccessorFactory)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _publisher = publisher;
            _routeSignatureBuilder = routeSignatureBuilder;
            _objectAccessorFactory = objectAccessorFactory;
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // Acts as an if: when the publisher is not ready, the run returns without suppressing
            // execution, which leaves the job scheduled to check again on a later run.
            while (!_publisher.IsReady)
            {
                return Task.CompletedTask;
            }

            List<DiscoveredRouteItem> routes;

            try
            {
                // Discovery reads the published HttpConfiguration, so it may only run after
                // IsReady is true.
                routes = DiscoverWebApiRoutes(_publisher.HttpConfiguration, cancellationToken);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not determine WebApi routes due to an unhandled error. Will not retry discovering WebApi routes until restart.");
                // An exception stops all later runs, and it is logged rather than rethrown, so the
                // scheduler still receives a completed task.
                jobContext.SuppressFurtherExecution();
                return Task.CompletedTask;
            }

            // A null result means discovery could not run, unlike an empty list, which means it
            // ran and found nothing; only a non-empty list reaches the repository.
            if (routes == null)
            {
                Logger.Warn("Coverage - Could not determine WebApi routes. Will not retry discovering WebApi routes until restart.");
            }
            else if (routes.Count == 0)
            {
                Logger.Debug("Coverage - Did not discovery any WebApi routes.");
            }
            else if (routes.Count > 0)
            {
                Logger.Debug($"Coverage - Discovered {routes.Count} WebApi routes.");
                _discoveredRouteRepository.AddRoutes(routes);
            }

            // Reached for null, empty and non-empty results alike, so one pass without an
            // exception ends the job for the life of the process.
            jobContext.SuppressFurtherExecution();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds 'ControllerFullName.Action(Type name, ...)' from the description, e.g. controller
        /// MyApp.ValuesController, action Get and one parameter of type System.Int32 named id give
        /// 'MyApp.ValuesController.Get(System.Int32 id)'.
        /// </summary>
        private static string GetSignatureFromBaseClass(Type controllerType, IApiDescriptionAccessor route)
        {
            var actionDescriptions = route.ParameterDescriptions;
            var actionName = route.ActionDescriptor?.ActionName;
            string parameters = "";

            // A null or empty description list leaves the parentheses empty, and a description
            // with no ParameterDescriptor is skipped rather than adding a blank entry.
            if (actionDescriptions != null && actionDescriptions.Count > 0)
            {
                var parameterList = new List<string>(actionDescriptions.Count);

                foreach (var actionDescription in actionDescriptions)
                {
                    var type = actionDescription?.ParameterDescriptor;

                    if (type != null)
                    {
                        parameterList.Add($"{type.ParameterType} {type.ParameterName}");
                    }
                }

                parameters = string.Join(", ", parameterList);
            }

            // A null action name interpolates as empty text, giving 'Namespace.Controller.()'.
            return $"{controllerType.FullName}.{actionName}({parameters})";
        }

        /// <summary>
        /// Normalizes a route template to a leading-slash path without a query part:
        /// 'api/values?id={id}' becomes '/api/values?id={id}', the last '?' is at index 11, and the
        /// result is '/api/values'; null or empty input returns an empty string.
        /// </summary>
        private string CleanupRelativePath(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "";
            }

            if (!url.StartsWith("/"))
            {
                url = "/" + url;
            }

            var queryStringStart = url.LastIndexOf('?');
            // Cutting starts at the last '?', and only when it sits past index 1, so '/?x' keeps
            // its '?'.
            if (queryStringStart > 1)
            {
                url = url.Substring(0, queryStringStart);
            }

            return url;
        }

        /// <summary>
        /// Builds one diagnostic line with the assembly's load context, file and product versions
        /// and trust settings; any failure is logged and yields an empty string instead of throwing
        /// to the caller.
        /// </summary>
        private string LogAssemblyDetails(Assembly assembly)
        {
            try
            {
                var fileVersion = "";
                var productVersion = "";
                var context = "";

                // The checks run in this order, so an assembly that is both dynamic and in the GAC
                // is reported as dynamic.
                if (assembly.ReflectionOnly)
                {
                    context = "Reflection only context";
                }
                else if (assembly.IsDynamic)
                {
                    context = "No context (dynamic)";
                }
                else if (assembly.GlobalAssemblyCache)
                {
                    context = "Default context (GAC)";
                }
                else
                {
                    var location = "";

                    // Location can throw NotSupportedException; that case keeps the empty location
                    // and falls through to 'No context'.
                    try
                    {
                        location = assembly.Location;
                    }
                    catch (NotSupportedException)
                    {
                    }

                    if (string.IsNullOrEmpty(location))
                    {
                        context = "No context";
                    }
                    else
                    {
                        // An assembly whose Location begins with its CodeBase is reported as
                        // Default context, and any other as Load From context.
                        context = location.StartsWith(assembly.CodeBase)
                            ? "Default context"
                            : "Load From context";

                        // Version lookup failures are swallowed, which leaves both version fields
                        // empty in the output.
                        try
                        {
                            var fileVersionInfo = FileVersionInfo.GetVersionInfo(location);
                            fileVersion = fileVersionInfo.FileVersion;
                            productVersion = fileVersionInfo.ProductVersion;
                        }
                        catch
                        {
                        }
                    }
                }

                return string.Format("Full name: {0}, Context: {1}, FileVersion: {2}, ProductVersion: {3}, Security Set: {4}, Assembly Fully Trusted: {5}, AppDomain Fully Trusted: {6}",
                    assembly.FullName,
                    context,
                    fileVersion,
                    productVersion,
                    assembly.SecurityRuleSet,
                    assembly.IsFullyTrusted,
                    AppDomain.CurrentDomain.IsFullyTrusted
                );
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not retrieve assembly info for logging");
                return "";
            }
        }

        /// <summary>
        /// Emits a subclass of ApiExplorer into a new collectible dynamic assembly and returns the
        /// created type, or null when the given assembly has no ApiExplorer type. The base type and
        /// the parameter types are resolved by name from the passed assembly rather than through
        /// compile-time types, and each call defines a fresh dynamic assembly.
        /// </summary>
        private static Type BuildDerivedApiExplorer(Assembly systemWebHttpAsm)
        {
            var assemblyName = new AssemblyName("Telrario.ApiExplorerDynamicAssembly");

            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndCollect);
            var module = assembly.DefineDynamicModule(assemblyName.Name);

            var baseType = systemWebHttpAsm.GetType("System.Web.Http.Description.ApiExplorer", false);

            if (baseType == null)
            {
                Logger.Debug(() => "Could not get type 'System.Web.Http.Description.ApiExplorer' from assembly '" + systemWebHttpAsm.FullName + "'");
                return null;
            }

            var type = module.DefineType("TelrarioApiExplorer", System.Reflection.TypeAttributes.Public, baseType);
            // Copies the base constructors, so the derived explorer takes the same constructor
            // arguments as ApiExplorer.
            TypeBuilderHelper.CreatePassThroughConstructors(type, baseType);

            // Virtual and HideBySig without NewSlot make this method override the base's virtual
            // method of the same name and signature.
            var controllerIl = type.DefineMethod(
                    "ShouldExploreController",
                    MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                    typeof(bool),
                    new[]
                    {
                        typeof(string),
                        systemWebHttpAsm.GetType("System.Web.Http.Controllers.HttpControllerDescriptor"),
                        systemWebHttpAsm.GetType("System.Web.Http.Routing.IHttpRoute")
                    }
                )
                .GetILGenerator();
            // Body is 'push 1; return', so the override returns true for every controller.
            controllerIl.Emit(OpCodes.Ldc_I4_1);
            controllerIl.Emit(OpCodes.Ret);
            var actionIl = type.DefineMethod(
                    "ShouldExploreAction",
                    MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                    typeof(bool),
                    new[]
                    {
                        typeof(string),
                        systemWebHttpAsm.GetType("System.Web.Http.Controllers.HttpActionDescriptor"),
                        systemWebHttpAsm.GetType("System.Web.Http.Routing.IHttpRoute")
                    }
                )
                .GetILGenerator();
            // Same 'push 1; return' body, so every action is explored as well.
            actionIl.Emit(OpCodes.Ldc_I4_1);
            actionIl.Emit(OpCodes.Ret);

            return type.CreateType();
        }
    }
}
