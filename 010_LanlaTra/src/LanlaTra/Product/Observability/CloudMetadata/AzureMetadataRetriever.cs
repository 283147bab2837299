/*
 * Fetches Azure instance metadata as JSON from the instance metadata endpoint, using a client from
 * the no-proxy factory. A non-success status, missing content or an HttpRequestException is logged
 * and leaves the result null. Callers therefore check for null rather than catching errors.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Observability.CloudMetadata;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Product.Observability.CloudMetadata
{
    public class AzureMetadataRetriever : ICloudMetadataRetriever
    {
        /// <summary>
        /// The query string selects the metadata API version the service answers with.
        /// </summary>
        private const string MetadataUrl =
            "http://169.254.169.254/metadata/instance?api-version=2021-12-13";

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AzureMetadataRetriever));
        private readonly INoProxyHttpClientFactory _httpClientFactory;

        public AzureMetadataRetriever(INoProxyHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }


        public async Task<string> GetMetadataJson(CancellationToken cancellationToken)
        {
            Logger.Info("Gathering Azure metadata.");
            string metadataJson = null;
            try
            {
                using (var httpClient = _httpClientFactory.CreateHttpClient())
                using (var request = new HttpRequestMessage(HttpMethod.Get, MetadataUrl))
                {
                    // The Azure metadata service requires the Metadata: true header.
                    // TryAddWithoutValidation adds it without header checks.
                    request.Headers.TryAddWithoutValidation("Metadata", "true");
                    using (var response = await httpClient.SendAsync(request, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.Error(() => $"Received an unsuccessful '{response.StatusCode}' ({response.ReasonPhrase}) response.");
                        }
                        else if (response.Content == null)
                        {
                            Logger.Error(() => $"Received empty metadata.");
                        }
                        else
                        {
                            metadataJson = await response.Content.ReadAsStringAsync();
                            // Passed as a lambda, so the full JSON is formatted only when Debug
                            // logging is enabled.
                            Logger.Debug(() => $"Received metadata: {metadataJson}.");
                        }
                    }
                }
            }
            catch (HttpRequestException e)
            {
                // Only HttpRequestException is caught here; cancellation and any other exception
                // reach the caller.
                Logger.Error($"An exception was thrown attempting to retrieve Azure metadata: {e}");
            }

            // Null here stands for any of the logged failures above.
            return metadataJson;
        }
    }
}
