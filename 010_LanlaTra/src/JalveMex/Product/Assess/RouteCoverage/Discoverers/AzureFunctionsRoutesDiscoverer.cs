/*
 * Finds the HTTP and Service Bus functions of an Azure Functions host and stores them as
 * discovered routes, counting each function's trigger type as a metric. A cached enable flag is
 * set in the constructor and refreshed by OnConfigChanged, and ProcessApplication reads it first.
 * ProcessApplication then walks a chain of guards: the host check, resolving the metadata manager
 * type by name, fetching that service from the build context, and binding an accessor over it. Any
 * failed guard logs and returns a completed task without adding routes. The extracted function
 * data then feeds the repository and the metric collector.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Telemetry.AzureFunctions;
using JalveMex.Framework;
using JalveMex.Framework.AzureFunctions;
using JalveMex.Product.Assess.RouteCoverage.AzureFunctions;
using JalveMex.Reflection.AzureFunctions;
using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    public class AzureFunctionsRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AzureFunctionsRoutesDiscoverer");
        private static readonly string AzureWebJobsScriptAssemblyName = "Microsoft.Azure.WebJobs.Script";
        private static readonly string IFunctionMetadataManagerTypeName = "Microsoft.Azure.WebJobs.Script.IFunctionMetadataManager";

        private readonly LanlaTra.Product.Assess.RouteCoverage.IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;
        private readonly IRoutePrefixProvider _routePrefixProvider;
        private readonly IFunctionDataExtractor _functionDataExtractor;
        private readonly IFunctionTypeProvider _functionTypeProvider;
        private readonly ITriggerTypeMetricCollector _triggerTypeMetricCollector;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Cached result of RouteCoverageUtils.IsEnabled, so ProcessApplication can skip the config
        /// lookup; only OnConfigChanged updates it after construction.
        /// </summary>
        private bool _routeCoverageEnabled;

        /// <inheritdoc />
        public int Order => 0;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="discoveredRouteRepository">A <see cref="IDiscoveredRouteRepository"/>.</param>
        public AzureFunctionsRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IAzureFunctionsEnvironment azureFunctionsEnvironment,
            IRoutePrefixProvider routePrefixProvider,
            IFunctionDataExtractor functionDataExtractor,
            IFunctionTypeProvider functionTypeProvider,
            ITriggerTypeMetricCollector triggerTypeMetricCollector,
            IConfiguration configuration)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
            _routePrefixProvider = routePrefixProvider;
            _functionDataExtractor = functionDataExtractor;
            _functionTypeProvider = functionTypeProvider;
            _triggerTypeMetricCollector = triggerTypeMetricCollector;
            _configuration = configuration;

            // Read once here, because OnConfigChanged fires only on later changes.
            _routeCoverageEnabled = RouteCoverageUtils.IsEnabled(_configuration);

            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these two keys feed RouteCoverageUtils.IsEnabled, so other config changes leave
            // the cached flag untouched.
            if (!e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                return;
            }

            _routeCoverageEnabled = RouteCoverageUtils.IsEnabled(_configuration);
        }

        /// <inheritdoc />
        public Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            // The enable check comes before the host check, so a disabled agent does no discovery
            // work and writes no debug logs.
            if (!_routeCoverageEnabled)
            {
                return Task.CompletedTask;
            }

            Logger.Debug("Discovering Azure Function routes.");

            if (!_azureFunctionsEnvironment.IsAzureFunctions)
            {
                Logger.Debug("Azure Functions environment not detected.");
                return Task.CompletedTask;
            }

            // The type is found by its name string at runtime, then used at 97 as the service key
            // for the build context.
            var metadataManagerType = _functionTypeProvider.Resolve(IFunctionMetadataManagerTypeName, AzureWebJobsScriptAssemblyName);
            if (metadataManagerType == null)
            {
                Logger.Error($"Failed to find type '{IFunctionMetadataManagerTypeName}' in assembly '{AzureWebJobsScriptAssemblyName}'.");
                return Task.CompletedTask;
            }

            // A null result is logged at Debug rather than Error, unlike the type lookup above.
            var functionMetadataManager = context.GetSingle(metadataManagerType);
            if (functionMetadataManager == null)
            {
                Logger.Debug($"Could not resolve service '{IFunctionMetadataManagerTypeName}' in application context '{context.Id}'.");
                return Task.CompletedTask;
            }

            // The accessor wraps the untyped manager object; IsFullyBound must be checked before
            // FunctionMetadataArray is read.
            var managerAccessor = new FunctionMetadataManagerAccessor(functionMetadataManager);
            if (!managerAccessor.IsFullyBound)
            {
                Logger.Error($"{nameof(FunctionMetadataManagerAccessor)} is not fully bound.");
                return Task.CompletedTask;
            }

            var functionMetadataArray = managerAccessor.FunctionMetadataArray;
            if (functionMetadataArray == null)
            {
                Logger.Error($"{nameof(FunctionMetadataManagerAccessor.FunctionMetadataArray)} is null.");
                return Task.CompletedTask;
            }

            // The result may hold SupportedFunctionData, UnsupportedFunctionData or another type;
            // the loop below handles each case.
            var functionDatas = _functionDataExtractor.Extract(functionMetadataArray);

            // Read once and shared by every HTTP function in the loop.
            var prefix = _routePrefixProvider.GetPrefix();
            foreach (var functionData in functionDatas)
            {
                if (functionData is SupportedFunctionData supportedFunctionData)
                {
                    switch (supportedFunctionData.AzureFunctionsTriggerType)
                    {
                        case AzureFunctionsTriggerType.Http:
                            // A non-empty prefix gets a leading slash, and the route is always
                            // joined with one. With prefix "api" and Route "orders/{id}" the path
                            // is "/api/orders/{id}"; with a null or empty prefix it is
                            // "/orders/{id}".
                            var path = $"{(string.IsNullOrEmpty(prefix) ? string.Empty : $"/{prefix}")}/{supportedFunctionData.Route}";
                            // Builds one item per HTTP method, all with the same name and url.
                            // Methods GET and POST give two items that differ only in verb. Select
                            // is lazy, so the items are built when AddRoutes enumerates them.
                            var httpMethodItems = supportedFunctionData.HttpMethods.Select(
                                method => new DiscoveredRouteItem(
                                    $"Azure Functions: {path}",
                                    "Azure Functions",
                                    verb: method,
                                    url: path));
                            _discoveredRouteRepository.AddRoutes(httpMethodItems);
                            break;
                        case AzureFunctionsTriggerType.ServiceBus:
                            // The url here is "Name/Route" with no leading slash, and no prefix is
                            // added. Name "Orders" and Route "queue" give "Orders/queue".
                            var serviceBusItems = supportedFunctionData.HttpMethods.Select(
                                method => new DiscoveredRouteItem(
                                    $"Azure Functions: {supportedFunctionData.Name}/{supportedFunctionData.Route}",
                                    "Azure Functions",
                                    verb: method,
                                    url: $"{supportedFunctionData.Name}/{supportedFunctionData.Route}"));
                            _discoveredRouteRepository.AddRoutes(serviceBusItems);
                            break;
                        // Other supported trigger types add no routes, but they still reach the
                        // metric at 150.
                        default:
                            break;
                    }

                    // The enum name plus "Trigger", for example "HttpTrigger", is recorded for
                    // every supported function, whatever branch the switch took.
                    _triggerTypeMetricCollector.Add($"{supportedFunctionData.AzureFunctionsTriggerType}Trigger");
                }
                else if (functionData is UnsupportedFunctionData unsupportedFunctionData)
                {
                    _triggerTypeMetricCollector.Add(unsupportedFunctionData.TriggerTypeName);
                    Logger.Trace($"Found unsupported trigger type '{unsupportedFunctionData.TriggerTypeName}' for function '{unsupportedFunctionData.Name}'.");
                }
                else
                {
                    // Nothing catches this, and the method is not async, so the exception is
                    // thrown straight to the caller instead of coming back as a faulted task.
                    throw new Exception($"Unknown type {functionData.GetType()} when determining if function data is supported.");
                }
            }

            // The count is looked up under the same "Azure Functions" group string passed to each
            // DiscoveredRouteItem above. The two must match, or the logged number will not reflect
            // these routes.
            Logger.Debug($"Discovered {_discoveredRouteRepository.GetRouteCount("Azure Functions")} Azure Functions routes.");

            return Task.CompletedTask;
        }
    }
}
