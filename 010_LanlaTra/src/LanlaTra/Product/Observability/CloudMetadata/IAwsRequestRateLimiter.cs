using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Product.Observability.CloudMetadata
{
    /// <summary>
    /// Spaces out the requests to the AWS instance metadata service.
    /// </summary>
    public interface IAwsRequestRateLimiter
    {
        Task PauseForRateLimiting(CancellationToken cancellationToken);
    }
}
