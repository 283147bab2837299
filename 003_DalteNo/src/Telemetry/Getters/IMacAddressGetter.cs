/*
 * Reads a MAC address asynchronously; the result may be null, so callers must check it.
 */
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace DalteNo.Telemetry.Getters
{
	public interface IMacAddressGetter
	{
		[ItemCanBeNull]
		Task<string> GetMacAddressAsync(CancellationToken cancellationToken = default (CancellationToken));
	}
}
