/*
 * One worker: StartProcessing begins under a token, WaitForCompletion awaits its end, and
 * properties report activity and the error streak.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    public interface IProcessingServerWorker
    {
        string InstanceId { get; }

        bool IsProcessing { get; }

        int ErrorStreak { get; }

        bool IsActive { get; }

        void StartProcessing(CancellationToken cancellationToken);

        Task WaitForCompletion();
    }
}
