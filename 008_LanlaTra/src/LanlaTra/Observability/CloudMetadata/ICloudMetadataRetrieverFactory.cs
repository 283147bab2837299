namespace LanlaTra.Observability.CloudMetadata
{
    public interface ICloudMetadataRetrieverFactory
    {
        ICloudMetadataRetriever Create();
    }
} 
