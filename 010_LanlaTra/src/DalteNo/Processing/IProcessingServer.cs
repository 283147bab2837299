/*
 * Named unit of work run asynchronously with a cancellation token and a ProcessingServerContext.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    public interface IProcessingServer
    {
        string Name { get; }

        Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext);
    }
}
