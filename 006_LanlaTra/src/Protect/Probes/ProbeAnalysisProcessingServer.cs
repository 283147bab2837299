/*
 * Runs a consumer loop that takes probe analysis items from the queue and hands each to its own
 * rule for evaluation until cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;

namespace LanlaTra.Protect.Probes
{
    public class ProbeAnalysisProcessingServer : IProcessingServer
    {
        private readonly IProbeAnalysisQueue _probeAnalysisQueue;

        public string Name { get; } = "ProbeAnalysisProcessingServer";

        public ProbeAnalysisProcessingServer(IProbeAnalysisQueue probeAnalysisQueue)
        {
            _probeAnalysisQueue = probeAnalysisQueue;
        }

        public Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // With ProbeAnalysisQueue, this blocks while the queue is empty, and cancellation
                // during the wait throws OperationCanceledException out of this method.
                var probeAnalysis = _probeAnalysisQueue.Dequeue(cancellationToken);
                probeAnalysis.Rule.ProbeAnalysisEvaluation(probeAnalysis.Input, probeAnalysis.Request, probeAnalysis.ContentType, probeAnalysis.Stack);
            }

            // The loop runs synchronously on the calling thread, so this completed task is
            // returned only after cancellation.
            return Task.CompletedTask;
        }
    }
}
