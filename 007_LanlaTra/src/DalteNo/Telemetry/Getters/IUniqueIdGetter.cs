using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// An object that gets a unique identifier in the current runtime context.
    /// </summary>
    public interface IUniqueIdGetter
    {
        /// <summary>
        /// Asynchronously gets a unique identifier.
        /// </summary>
        Task<string> GetUniqueIdAsync(CancellationToken cancellationToken = default);
    }
}
