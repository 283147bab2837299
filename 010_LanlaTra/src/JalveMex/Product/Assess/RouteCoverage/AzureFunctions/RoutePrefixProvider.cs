/*
 * Reads the Azure Functions route prefix from host.json, which it locates through the host file
 * provider. It falls back to "api" when the file has no extensions.http.routePrefix value. Errors
 * from locating or reading the file are not caught here.
 */
using DalteNo.Logs;
using DalteNo.Wrappers;

using Newtonsoft.Json;

using NLog;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// An object that can provide an Azure Functions route prefix value if it has one.
    /// </summary>
    public class RoutePrefixProvider : IRoutePrefixProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RoutePrefixProvider));

        private const string DefaultRoutePrefix = "api";

        private readonly IFileWrap _fileWrap;
        private readonly IHostFileProvider _hostFileProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        public RoutePrefixProvider(IFileWrap fileWrap, IHostFileProvider hostFileProvider)
        {
            _fileWrap = fileWrap;
            _hostFileProvider = hostFileProvider;
        }

        /// <inheritdoc />
        public string GetPrefix()
        {
            var hostFilePath = _hostFileProvider.GetHostFilePath();

            var json = _fileWrap.ReadAllText(hostFilePath);

            HostData hostData;
            try
            {
                hostData = JsonConvert.DeserializeObject<HostData>(json);
            }
            catch (JsonSerializationException)
            {
                // A file that fails deserialization gives no prefix at all, unlike a missing
                // property, which gives the default.
                Logger.Warn($"Failed to deserialize Azure Functions host.json file at path '{hostFilePath}'. Azure Functions route prefix could not be determined. No prefix will be used.");
                return string.Empty;
            }

            // Only a null value is replaced. An explicit "routePrefix": "" returns the empty
            // string, not "api".
            return hostData?.Extensions?.Http?.RoutePrefix ?? DefaultRoutePrefix;
        }
    }
}
