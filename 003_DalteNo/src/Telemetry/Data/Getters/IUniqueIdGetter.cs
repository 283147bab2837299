/*
 * Asynchronously produces a string identifier; the optional token can cancel it.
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
