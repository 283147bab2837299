/*
 * Discovers the HTTP routes of an Azure Functions app and stores them in the shared route
 * repository. ProcessApplication checks the environment and resolves the function-metadata manager
 * type by name. It then fetches that type's instance from the build context, wraps it in an
 * accessor and reads the function metadata array. Each function's route and HTTP methods become
 * route items. Every failed step logs an error and returns a completed task instead of throwing.
 */
using DalteNo.Utilities;
using JalveMex.RouteCoverage.AzureFunctions;
using DalteNo.Logs;
using LanlaTra.Product.Assess.RouteCoverage;
using JalveMex.Reflection.AzureFunctions;
using NLog;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.RouteCoverage.Discoverers
{
    public class AzureFunctionsRoutesDiscoverer : IRoutesDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AzureFunctionsRoutesDiscoverer));

        /// <summary>
        /// The assembly and type are given as strings, so the manager type is looked up at runtime
        /// through the type provider rather than referenced directly.
        /// </summary>
        private static readonly string AzureWebJobsScriptAssemblyName = "Microsoft.Azure.WebJobs.Script";
        private static readonly string IFunctionMetadataManagerTypeName = "Microsoft.Azure.WebJobs.Script.IFunctionMetadataManager";

        private readonly IDiscoveredRouteRepository _discoveredRouteRepository;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;
        private readonly IRoutePrefixProvider _routePrefixProvider;
        private readonly IFunctionDataExtractor _functionDataExtractor;
        private readonly IFunctionTypeProvider _functionTypeProvider;

        public int Order => 0;

        public AzureFunctionsRoutesDiscoverer(
            IDiscoveredRouteRepository discoveredRouteRepository,
            IAzureFunctionsEnvironment azureFunctionsEnvironment,
            IRoutePrefixProvider routePrefixProvider,
            IFunctionDataExtractor functionDataExtractor,
            IFunctionTypeProvider functionTypeProvider)
        {
            _discoveredRouteRepository = discoveredRouteRepository;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
            _routePrefixProvider = routePrefixProvider;
            _functionDataExtractor = functionDataExtractor;
            _functionTypeProvider = functionTypeProvider;
        }

        public Task ProcessApplication(IApplicationBuildContext context, CancellationToken cancellationToken)
        {
            Logger.Debug("Discovering Azure Function routes.");

            // Outside Azure Functions nothing is looked up or added, and the debug message is the
            // only effect.
            if (!_azureFunctionsEnvironment.IsAzureFunctions)
            {
                Logger.Debug("Azure Functions environment not detected.");
                return Task.CompletedTask;
            }

            var managerType = _functionTypeProvider.Resolve(IFunctionMetadataManagerTypeName, AzureWebJobsScriptAssemblyName);
            if (managerType == null)
            {
                Logger.Error($"Failed to find type '{IFunctionMetadataManagerTypeName}' in assembly '{AzureWebJobsScriptAssemblyName}'.");
                return Task.CompletedTask;
            }

            // The build context supplies the instance for the resolved type. A null result stops
            // discovery with an error log.
            var managerInstance = context.GetSingle(managerType);
            if (managerInstance == null)
            {
                Logger.Error($"Could not resolve service '{IFunctionMetadataManagerTypeName}'.");
                return Task.CompletedTask;
            }

            var managerAccessor = new FunctionMetadataManagerAccessor(managerInstance);
            // IsFullyBound must be true before FunctionMetadataArray is read. Otherwise discovery
            // stops here with an error.
            if (!managerAccessor.IsFullyBound)
            {
                Logger.Error("FunctionMetadataManagerAccessor is not fully bound.");
                return Task.CompletedTask;
            }

            var functionMetadataArrayAccessor = managerAccessor.FunctionMetadataArray;
            if (functionMetadataArrayAccessor == null)
            {
                Logger.Error("FunctionMetadataArray is null.");
                return Task.CompletedTask;
            }

            var dataExtractor = new FunctionDataExtractor();
            var functionData = dataExtractor.Extract(functionMetadataArrayAccessor);

            // The prefix is read once and shared by every function. Each path is "/" + prefix +
            // "/" + route, so prefix "api" and route "orders/{id}" give "/api/orders/{id}".
            var prefix = _routePrefixProvider.GetPrefix();
            for (int i = 0; i < functionData.Length; i++)
            {
                var item = functionData[i];
                var path = $"/{prefix}/{item.Route}";
                // One route item is made per HTTP method, so a function that allows GET and POST
                // adds two items with the same path. The category "Azure Functions" is the same
                // string passed to GetRouteCount below.
                var discoveredRoutes = item.HttpMethods.Select(method => new DiscoveredRouteItem("Azure Functions: " + path, "Azure Functions", method, path));
                // Routes are added one function at a time inside the loop, not in a single batch.
                _discoveredRouteRepository.AddRoutes(discoveredRoutes);
            }

            // The logged figure comes from the repository's count for the "Azure Functions"
            // category, not from the length of functionData.
            Logger.Debug($"Discovered {_discoveredRouteRepository.GetRouteCount("Azure Functions")} Azure Functions routes.");

            return Task.CompletedTask;
        }

        private object ResolveTypeInstance(
            IApplicationBuildContext context,
            System.Collections.Generic.IEnumerable<System.Reflection.Assembly> assemblies,
            string typeName,
            string assemblyName = null)
        {
            var type = _functionTypeProvider.Resolve(assemblies, typeName, assemblyName);
            if (type is null)
            {
                Logger.Error($"Failed to find type '{typeName}' in {(string.IsNullOrEmpty(assemblyName) ? "loaded assemblies" : assemblyName)}.");
                return null;
            }

            var instance = context.GetSingle(type);
            if (instance is null)
            {
                Logger.Error($"Could not resolve service '{typeName}'.");
            }
            return instance;
        }
    }
}
