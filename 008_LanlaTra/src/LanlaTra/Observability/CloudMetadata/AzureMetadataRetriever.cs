using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Observability.CloudMetadata
{
    public class AzureMetadataRetriever : ICloudMetadataRetriever
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AzureMetadataRetriever));
        private const string MetadataUrl = "http://169.254.169.254/metadata/instance?api-version=2021-12-13";
        private readonly INoProxyHttpClientFactory _httpClientFactory;

        public AzureMetadataRetriever(INoProxyHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public async Task<string> GetMetadataJson(CancellationToken cancellationToken)
        {
            Logger.Debug("Gathering Azure metadata.");

            var result = (string)null;

            try
            {
                using var httpClient = _httpClientFactory.CreateHttpClient();
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, MetadataUrl);
                httpRequest.Headers.TryAddWithoutValidation("Metadata", "true");

                using var response = await httpClient.SendAsync(httpRequest, cancellationToken);

                Logger.Debug(() => $"Received a '{response.StatusCode}' response.");

                if (response.Content == null)
                {
                    Logger.Debug(() => $"Metadata is empty.");
                }
                else
                {
                    var metadataJson = await response.Content.ReadAsStringAsync();

                    Logger.Debug(() => $"Received metadata: {metadataJson}.");

                    result = metadataJson;
                }
            }
            catch (HttpRequestException exception)
            {
                Logger.Error($"An exception was thrown attempting to retrieve Azure metadata: {exception}");
            }

            return result;
        }
    }
} 
