/*
 * Builds a machine identifier: the SHA-256 hex of the MAC address when one is found. Otherwise it
 * is a new random GUID, which differs on every call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry.Getters
{
	public class MachineIdGetter
	{
		private readonly IMacAddressGetter _macAddressGetter;
		private readonly Sha256Hasher _hasher;

		public MachineIdGetter(
			IMacAddressGetter macAddressGetter,
			Sha256Hasher hasher)
		{
			_macAddressGetter = macAddressGetter;
			_hasher = hasher;
		}

		public async Task<string> GetMachineIdAsync(CancellationToken cancellationToken = default)
		{
			var macAddress = await _macAddressGetter.GetMacAddressAsync(cancellationToken);
			if (macAddress != null)
			{
				return _hasher.Hash(macAddress);
			}

			return Guid.NewGuid().ToString();
		}
	}
}
