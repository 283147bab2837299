/*
 * Named, cancellable asynchronous unit of work that can be flagged to run once.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    public interface IProcessingServer
    {
        string Name { get; }
        bool OneTime { get; }
        Task Process(CancellationToken cancellationToken);
    }
}
