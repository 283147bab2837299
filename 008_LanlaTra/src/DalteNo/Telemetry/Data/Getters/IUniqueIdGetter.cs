/*
 * Contract for asynchronously obtaining a unique identifier string, with an optional cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Data.Getters
{
    public interface IUniqueIdGetter
    {
        Task<string> GetUniqueIdAsync(CancellationToken cancellationToken = default);
    }
}
