/*
 * Gathers log metadata found under a location into log groups; the cancellation token is optional.
 */
using System.Threading;

namespace DalteNo.Logs.Metadata
{
    public interface ILogMetadataProvider
    {
        ILogGroupCollection GetLogMetadata(string location, CancellationToken cancellationToken = default);
    }
}
