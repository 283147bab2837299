/*
 * Resolves a host name or address with the Try pattern: it returns a bool and passes the address
 * out.
 */
using System.Net;

namespace DalteNo.Wrappers
{
	public interface IDnsWrap
	{
		bool TryGetIpAddressForHost(string hostnameOrAddress, out IPAddress ipAddress);
	}
}
