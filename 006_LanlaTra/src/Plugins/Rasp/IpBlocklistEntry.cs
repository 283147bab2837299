using System.Net;

namespace LanlaTra.Plugins.Rasp
{
	/// <summary>
	/// A local copy of the IPfilter data that we use to block/block an IP.
	/// Gives us a faster way to identify subnets and understand if we're going
	/// to use mask logic to determine if a block rule applies or not.
	/// </summary>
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

		/// <summary>Server side ID for lookup in the DB</summary>
		public long FilterId { get; private set; }

		/// <summary>Common name sent from server, optional.</summary>
		public string FilterName { get; private set; }

		/// <summary>A UUID to be sent in the log message</summary>
		public string Uuid { get; private set; }

		///<summary>The IpAddress, could be IpVersion 4 or 6</summary>
		public IPAddress IpAddress { get; private set; }

		/// <summary>A byte array repesentation of the IP Address</summary>
		public byte[] Bytes { get; private set; }

		/// <summary>
		/// Additional byte[] to compare, base on max number range.  Cached 
		/// to save CPU time.
		/// </summary>
		public byte[] MaskBytes { get; private set; }

		/// <summary>Determines if the filter uses a Subnet</summary>
		public bool IsMask { get; private set; }

		/// <summary>String representation of the IpAddress or Network Block</summary>
		public string StringAddress { get; private set; }
	}
}
