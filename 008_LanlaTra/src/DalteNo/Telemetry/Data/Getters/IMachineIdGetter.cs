/*
 * Contract for asynchronously obtaining a machine identifier string, cancellable by token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Data.Getters
{
    public interface IMachineIdGetter
    {
        Task<string> GetMachineIdAsync(CancellationToken cancellationToken);
    }
}
