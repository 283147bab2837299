/*
 * Chooses a metadata retriever from the "inventory.gather_metadata_via" setting. Each retriever
 * gets the shared no-proxy client factory, and the AWS one also gets the rate limiter held by this
 * factory.
 */
using DalteNo.Configurations;
using LanlaTra.Observability.CloudMetadata;

namespace LanlaTra.Product.Observability.CloudMetadata
{
    public class CloudMetadataRetrieverFactory : ICloudMetadataRetrieverFactory
    {
        private readonly IConfiguration _config;
        private readonly INoProxyHttpClientFactory _httpClientFactory;
        private readonly IAwsRequestRateLimiter _awsRequestRateLimiter;

        public CloudMetadataRetrieverFactory(IConfiguration config, INoProxyHttpClientFactory httpClientFactory, IAwsRequestRateLimiter awsRequestRequestRateLimiter)
        {
            _config = config;
            _httpClientFactory = httpClientFactory;
            _awsRequestRateLimiter = awsRequestRequestRateLimiter;
        }

        public ICloudMetadataRetriever Create()
        {
            // Lower-cased with the invariant culture, so "Azure" or "AWS" also match. A missing
            // setting gives null through ?. and falls to the default branch.
            var gatherSource = _config.GetStringValue("inventory.gather_metadata_via")?.ToLowerInvariant();

            switch (gatherSource)
            {
                case "azure":
                    return new AzureMetadataRetriever(_httpClientFactory);
                case "aws":
                    return new AwsMetadataRetriever(_httpClientFactory, _awsRequestRateLimiter);
                default:
                    // Any other value, or no setting, turns metadata gathering off.
                    return null;
            }
        }
    }
}
