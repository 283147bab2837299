using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Observability.CloudMetadata
{
    public interface ICloudMetadataRetriever
    {
        Task<string> GetMetadataJson(CancellationToken cancellationToken);
    }
} 
