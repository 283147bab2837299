/*
 * Runs a consumer loop that takes probe-analysis jobs off the queue one at a time and hands each
 * job to its own rule for evaluation, until the token is cancelled.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Protect.Probes
{
    public class ProbeAnalysisProcessingServer : Common.Processing.IProcessingServer
    {
        public string Name { get; } = "ProbeAnalysisProcessingServer";

        private readonly IProbeAnalysisQueue _probeAnalysisQueue;

        public ProbeAnalysisProcessingServer(IProbeAnalysisQueue probeAnalysisQueue)
        {
            _probeAnalysisQueue = probeAnalysisQueue;
        }

        public Task Process(CancellationToken cancellationToken, Common.Processing.ProcessingServerContext processingServerContext)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // With ProbeAnalysisQueue, Dequeue blocks until a job arrives and throws
                // OperationCanceledException on cancellation, which leaves this method without
                // reaching the return.
                var probeAnalysisInformation = _probeAnalysisQueue.Dequeue(cancellationToken);
                probeAnalysisInformation.Rule.ProbeAnalysisEvaluation(probeAnalysisInformation.Input, probeAnalysisInformation.Request, probeAnalysisInformation.ContentType, probeAnalysisInformation.Stack);
            }

            return Task.CompletedTask;
        }
    }
}
