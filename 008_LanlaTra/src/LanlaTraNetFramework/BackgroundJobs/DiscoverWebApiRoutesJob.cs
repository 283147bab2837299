/*
 * Background job that, once the Web API configuration publisher reports ready, discovers the
 * application's Web API routes from its HttpConfiguration and hands them to the discovered-route
 * repository. Process returns early without side effects while the publisher is not ready. After
 * that it makes one discovery attempt and suppresses further runs whatever the outcome. The
 * private helpers support discovery: one emits a collectible dynamic subclass of ApiExplorer whose
 * action and controller filters always answer true, one formats a controller action as a signature
 * string, one normalises relative URLs, and one describes an assembly's load context and versions
 * as text.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;

using NLog;
using DalteNo.Logs;
using DalteNo.Processing;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Utilities.Reflection;

using LanlaTraNetFramework.RouteCoverage;
using LanlaTraNetFramework.Utilities;
using LanlaTraNetFramework.Reflection;

namespace LanlaTraNetFramework.BackgroundJobs 
{
    public partial class DiscoverWebApiRoutesJob : IBackgroundJob
    {
        /// <summary>
        /// Receives the discovered routes, and is written to only when discovery returns at least
        /// one route.
        /// </summary>
        private readonly Sensors.Product.Assess.RouteCoverage.IDiscoveredRouteRepository _discoveredRouteRepository;
        /// <summary>
        /// Supplies both the readiness flag checked by Process and the HttpConfiguration that
        /// discovery reads.
        /// </summary>
        private readonly IWebApiConfigurationPublisher _publisher;
        private readonly IRouteSignatureBuilder _routeSignatureBuilder;
        private readonly IObjectAccessorFactory _objectAccessorFactory;

        private static readonly ILogger Logger = NLogManager.CreateLogger("DiscoverWebApiRoutes");

        public string Name => "DiscoverWebApiRoutesJob";
        /// <summary>
        /// Spacing between runs for the job scheduler; it only matters while the publisher is not
        /// ready, since every other path through Process suppresses further execution.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(10);

        public DiscoverWebApiRoutesJob(Sensors.Product.Assess.RouteCoverage.IDiscoveredRouteRepository discoveredRouteRepository,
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
            // The loop body returns on its first pass, so this is a readiness check: a publisher
            // that is not ready ends this run without calling SuppressFurtherExecution, which
            // leaves later runs free to try again.
            while(!_publisher.IsReady)
            { 
                return Task.CompletedTask;
            }

            List<DiscoveredRouteItem> discoveredRoutes = null;

            try
            {
                // Any exception during discovery is treated as permanent: it is logged and the job
                // stops instead of failing again every interval.
                discoveredRoutes = this.DiscoverWebApiRoutes(_publisher.HttpConfiguration);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not determine WebApi routes due to an unhandled error. Will not retry discovering WebApi routes until restart.");
                jobContext.SuppressFurtherExecution();
                return Task.CompletedTask;
            }

            // A null result, unlike an empty list, means discovery could not run; the warning
            // promises no retry, and the unconditional suppression below enforces it.
            if (discoveredRoutes == null)
            {
                Logger.Warn("Coverage - Could not determine WebApi routes. Will not retry discovering WebApi routes until restart.");
            }
            else if (discoveredRoutes.Count == 0)
            {
                Logger.Debug("Coverage - Did not discovery any WebApi routes.");
            }
            else if (discoveredRoutes.Count > 0)
            {
                Logger.Debug($"Coverage - Discovered {discoveredRoutes.Count} WebApi routes.");
                // Only a non-empty result reaches the repository, so an empty discovery leaves it
                // untouched.
                _discoveredRouteRepository.AddRoutes(discoveredRoutes);
            }

            // Reached for null, empty and non-empty results alike, so a completed attempt is not
            // repeated until the process restarts.
            jobContext.SuppressFurtherExecution();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a runtime-built type deriving from the ApiExplorer found in the given
        /// System.Web.Http assembly, or null when that type is absent. The dynamic assembly uses
        /// RunAndCollect, so the emitted type can be garbage collected once nothing references it.
        /// </summary>
        private static Type BuildDerivedApiExplorer(Assembly systemWebHttpAsm)
        {
            const string Name = "Telrario.ApiExplorerDynamicAssembly";
            var assemblyName = new AssemblyName(Name);

            var assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.RunAndCollect);
            var moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName.Name);

            // Looked up by name in the supplied assembly instead of referenced at compile time; a
            // null here stops the build before any type is defined on the module.
            Type apiExplorerBaseType = systemWebHttpAsm.GetType("System.Web.Http.Description.ApiExplorer");
            if (apiExplorerBaseType == null)
            {
                Logger.Debug(() => $"Could not get type 'System.Web.Http.Description.ApiExplorer' from assembly '{systemWebHttpAsm.FullName}'");
                return null;
            }

            var typeBuilder = moduleBuilder.DefineType("TelrarioApiExplorer", TypeAttributes.Public, apiExplorerBaseType);

            TypeBuilderHelper.CreatePassThroughConstructors(typeBuilder, apiExplorerBaseType);

            {
                // Declared virtual with the base method's name, return type and parameter types
                // (string, HttpActionDescriptor, IHttpRoute), so it stands in for the base class's
                // action filter.
                var shouldExploreAction = typeBuilder.DefineMethod("ShouldExploreAction",
                                                                   MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.Virtual,
                                                                   typeof(bool),
                                                                   new[]
                                                                   {
                                                                       typeof(string),
                                                                       systemWebHttpAsm.GetType("System.Web.Http.Controllers.HttpActionDescriptor"),
                                                                       systemWebHttpAsm.GetType("System.Web.Http.Routing.IHttpRoute")
                                                                   });

                var shouldExploreActionIL = shouldExploreAction.GetILGenerator();

                // The body is just push 1 then return, so the method answers true for every action
                // whatever its arguments.
                shouldExploreActionIL.Emit(OpCodes.Ldc_I4_1);
                shouldExploreActionIL.Emit(OpCodes.Ret);
            }
            
            {
                var shouldExploreController = typeBuilder.DefineMethod("ShouldExploreController",
                                                                       MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.HideBySig | MethodAttributes.Virtual,
                                                                       typeof(bool),
                                                                       new[]
                                                                       {
                                                                           typeof(string),
                                                                           systemWebHttpAsm.GetType("System.Web.Http.Controllers.HttpControllerDescriptor"),
                                                                           systemWebHttpAsm.GetType("System.Web.Http.Routing.IHttpRoute")
                                                                       });

                var shouldExploreControllerIL = shouldExploreController.GetILGenerator();

                // Same constant-true body as the action filter, so no controller is excluded
                // either.
                shouldExploreControllerIL.Emit(OpCodes.Ldc_I4_1);
                shouldExploreControllerIL.Emit(OpCodes.Ret);
            }
            
            // CreateType finalises the builder; no members can be added to the type after this
            // point.
            return typeBuilder.CreateType();
        }

        /// <summary>
        /// Formats an action as 'ControllerFullName.ActionName(Type name, ...)'. For controller
        /// Shop.OrdersController, action Get and one int parameter id, the result is
        /// 'Shop.OrdersController.Get(System.Int32 id)'. A missing action descriptor leaves the
        /// action name empty. Parameters without a descriptor are skipped, and a null or empty
        /// parameter list gives '()'.
        /// </summary>
        private static string GetSignatureFromBaseClass(Type controllerType, IApiDescriptionAccessor route)
        {
            string fullName = controllerType.FullName;
            string actionName = route.ActionDescriptor?.ActionName;

            Collection<IApiParameterDescriptionAccessor> parameterDescriptions = route.ParameterDescriptions;
            string paramString = "";

            if (parameterDescriptions != null && parameterDescriptions.Count > 0)
            {
                var paramList = new List<string>(parameterDescriptions.Count);
                foreach (var param in parameterDescriptions)
                {
                    var parameterDescriptor = param.ParameterDescriptor;
                    if (parameterDescriptor != null)
                    {
                        paramList.Add($"{parameterDescriptor.ParameterType} {parameterDescriptor.ParameterName}");
                    }
                }
                paramString = string.Join(", ", paramList);
            }

            return $"{fullName}.{actionName}({paramString})";
        }

        /// <summary>
        /// Normalises a relative path: null or empty becomes an empty string, a leading slash is
        /// added if missing, and everything from the last '?' is cut. For 'api/orders?id=1' the
        /// slash gives '/api/orders?id=1'; the last '?' is at index 11, so the result is
        /// '/api/orders'.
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

            int queryMarkIndex;

            // The index must exceed 1, so a '?' right after the leading slash is kept: '?x'
            // becomes '/?x' and stays that way.
            if ((queryMarkIndex = url.LastIndexOf('?')) > 1)
            {
                url = url.Substring(0, queryMarkIndex);
            }

            return url;
        }

        /// <summary>
        /// Builds a one-line description of an assembly's load context, file and product versions
        /// and trust settings, and returns it instead of writing it. Any failure is logged as a
        /// warning and yields an empty string.
        /// </summary>
        private string LogAssemblyDetails(Assembly assembly)
        {
            try
            {
                string fileVersionInfoString = "";
                string productVersionInfoString = "";
                string contextInfo;

                // The checks run in this order, so a reflection-only load is reported as such even
                // if it would also match a later case.
                if (assembly.ReflectionOnly)
                {
                    contextInfo = "Reflection only context";
                }
                else if (assembly.IsDynamic)
                {
                    contextInfo = "No context (dynamic)";
                }
                else if (assembly.GlobalAssemblyCache)
                {
                    contextInfo = "Default context (GAC)";
                }
                else
                {
                    string assemblyPath = "";
                    // Reading Location can throw NotSupportedException; that case leaves the path
                    // empty and is reported as 'No context'.
                    try
                    {
                        assemblyPath = assembly.Location;
                    }
                    catch (NotSupportedException)
                    {
                    }

                    if (string.IsNullOrEmpty(assemblyPath))
                    {
                        contextInfo = "No context";
                    }
                    else
                    {
                        // Classifies the load by comparing Location with CodeBase: a path
                        // beginning with the code base counts as the default context, and anything
                        // else as Load From.
                        contextInfo = assemblyPath.StartsWith(assembly.CodeBase)
                                    ? "Default context"
                                    : "Load From context";

                        // Failures in the version lookup are swallowed, which leaves FileVersion
                        // and ProductVersion empty in the result.
                        try
                        {
                            FileVersionInfo fdv = FileVersionInfo.GetVersionInfo(assemblyPath);
                            fileVersionInfoString = fdv.FileVersion;
                            productVersionInfoString = fdv.ProductVersion; 
                        }
                        catch
                        {
                        }
                    }
                }

                return $"Full name: {assembly.FullName}, Context: {contextInfo}, FileVersion: {fileVersionInfoString}, ProductVersion: {productVersionInfoString}, Security Set: {assembly.SecurityRuleSet}, Assembly Fully Trusted: {assembly.IsFullyTrusted}, AppDomain Fully Trusted: {AppDomain.CurrentDomain.IsFullyTrusted}";
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not retrieve assembly info for logging");
                return "";
            }
        }
    }
}
