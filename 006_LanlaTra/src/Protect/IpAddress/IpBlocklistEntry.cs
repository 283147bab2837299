/*
 * Holds one parsed IP filter rule: its identifiers, the original rule text, the parsed address
 * with its raw bytes, and an optional network mask.
 */
using System.Net;

namespace LanlaTra.Protect.IpAddress
{
	public class IpBlocklistEntry
	{
		public IpBlocklistEntry(long filterId, string filterName, string uuid, string stringAddress, IPAddress ipAddress, byte[] maskBytes)
		{
			FilterId = filterId;
			FilterName = filterName;
			Uuid = uuid;
			IpAddress = ipAddress;
			StringAddress = stringAddress;

			Bytes = ipAddress.GetAddressBytes();

			// A null mask marks an exact-address rule and leaves MaskBytes null.
			if (maskBytes != null)
			{
				IsMask = true;
				MaskBytes = maskBytes;
			}
			else
			{
				IsMask = false;
			}
		}

		public long FilterId { get; }

		public string FilterName { get; }

		public string Uuid { get; }

		public IPAddress IpAddress { get; }

		public byte[] Bytes { get; }

		public byte[] MaskBytes { get; }

		public bool IsMask { get; }

		public string StringAddress { get; }
	}
}
