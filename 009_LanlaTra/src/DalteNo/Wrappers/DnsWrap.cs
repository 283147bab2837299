/*
 * Resolves a host to its first listed IP address, returning false instead of throwing when lookup
 * fails or finds no addresses.
 */
using System.Net;

namespace DalteNo.Wrappers {
	public class DnsWrap : IDnsWrap {
		public bool TryGetIpAddressForHost(string hostnameOrAddress, out IPAddress ipAddress) {
			try {
				var host = Dns.GetHostEntry(hostnameOrAddress);
				if (host.AddressList.Length > 0) {
					ipAddress = host.AddressList[0];
					return true;
				}
			} catch {
				// ignored
			}
			ipAddress = null;
			return false;
		}
	}
}
