using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Product.Protect.Probes
{
    /// <summary>
    /// Queue of inputs waiting for probe analysis.
    /// </summary>
    public interface IProbeAnalysisQueue
    {
        void Enqueue(ProbeAnalysisInformation item);

        Task<ProbeAnalysisInformation> Dequeue(CancellationToken cancellationToken);
    }
}
