using DalteNo.Configurations;

namespace LanlaTra.Observability.CloudMetadata
{
    public class CloudMetadataRetrieverFactory : ICloudMetadataRetrieverFactory
    {
        private readonly IConfiguration _config;
        private readonly INoProxyHttpClientFactory _httpClientFactory;

        public CloudMetadataRetrieverFactory(IConfiguration config, INoProxyHttpClientFactory httpClientFactory)
        {
            _config = config;
            _httpClientFactory = httpClientFactory;
        }

        public ICloudMetadataRetriever Create()
        {
            switch (_config.GetStringValue("inventory.gather_metadata_via")?.ToLowerInvariant())
            {
                case "azure":
                    return new AzureMetadataRetriever(_httpClientFactory);
                default:
                    return null;
            }
        }
    }
} 
