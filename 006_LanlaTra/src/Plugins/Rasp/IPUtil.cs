using DalteNo.TeamServerMessages;
using System;
using System.Net;
using System.Net.Sockets;

namespace LanlaTra.Plugins.Rasp
{
	public static class IPUtil
	{
		public static IpBlocklistEntry ConvertToBlocklistEntry(IPFilter ipFilter)
		{
			string ip = ipFilter.IP;
			if (string.IsNullOrEmpty(ip))
			{
				// If there is no ip, we can't do anything here...
				return null;
			}
			bool isMask = ip.Contains("/");
			string ipAddressString = isMask ? ip.Substring(0, ip.IndexOf("/", StringComparison.Ordinal)) : ip;
			if (!IPAddress.TryParse(ipAddressString, out IPAddress ipAddress))
			{
				// We can't parse it, skip it
				return null;
			}

			// Save time and don't do the parse.  Makes it easier to compare later.
			if (!isMask)
			{
				return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, ip, ipAddress, null);
			}

			int shift = 0;
			byte[] maskBytes = null;

			if (!int.TryParse(ip.Substring(ip.IndexOf("/", StringComparison.Ordinal) + 1), out shift))
			{
				return null;
			}

			if (AddressFamily.InterNetworkV6 == ipAddress.AddressFamily)
			{
				if (shift <= 0 || shift > 128) { return null; }

				int ipShift = shift;
				maskBytes = new byte[16];
				int bitShift = 0; int remainder = 7;
				for (int i = 0; i < 16; i++)
				{
					bitShift = i * 8;
					remainder = bitShift + 8;
					if (ipShift > bitShift && ipShift <= remainder)
					{
						int ipShiftRemainder = ipShift - bitShift;
						int ipBitShift = 0xff << (8 - ipShiftRemainder);
						maskBytes[i] = (byte)(0xff & ipBitShift);
					}
					else if (ipShift > bitShift)
					{
						// We should already be within bounds, this should never happen.
						maskBytes[i] = 0xff;
					}
					else
					{
						maskBytes[i] = 0;
					}
				}
			}
			else if (AddressFamily.InterNetwork == ipAddress.AddressFamily)
			{
				if (shift <= 0 || shift > 32) { return null; }
				maskBytes = BitConverter.GetBytes(uint.MaxValue << 32 - shift);
				// BitConverter can be different ENDIAN style than the byte arrays from .Net and Java.
				// So ensure you handle that here.  Java is DataInputStream.Big Endian, .Net is Little Endian
				if (BitConverter.IsLittleEndian)
				{
					Array.Reverse(maskBytes);
				}
			}
			else
			{
				// We just can't do anything with this...
				return null;
			}

			return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, ip, ipAddress, maskBytes);
		}

		/// <summary>
		/// Attempts to parse the IP Address from a request give by the string, and compares it against the blocklist
		/// to determine if the IP is within the range.
		/// </summary>
		/// <param name="ipAddressString"></param>
		/// <param name="blocklistEntry"></param>
		/// <returns>True if the IP is within the IP blocklist (skull them!)</returns>
		public static bool IpAddressMatchesBlocklistEntry(string ipAddressString, IpBlocklistEntry
			blocklistEntry)
		{
			// Try and parse the ip address str
			if (!IPAddress.TryParse(ipAddressString, out IPAddress requestedAddress))
			{
				// We can't parse it, return false
				return false;
			}

			if (blocklistEntry.IsMask)
			{
				return IPUtil.IpMaskMatches(requestedAddress.GetAddressBytes(), blocklistEntry.Bytes,
					blocklistEntry.MaskBytes);
			}

			return requestedAddress.Equals(blocklistEntry.IpAddress);
		}

		public static bool IpMaskMatches(byte[] ipAddressBytes, byte[] networkAddressBytes, byte[] maskBytes)
		{
			if (ipAddressBytes.Length != maskBytes.Length) { return false; }

			for (int maskBytePos = 0; maskBytePos < ipAddressBytes.Length; maskBytePos++)
			{
				int ipAndMask = ipAddressBytes[maskBytePos] & maskBytes[maskBytePos];
				int networkAndMask = networkAddressBytes[maskBytePos] & maskBytes[maskBytePos];
				if (ipAndMask != networkAndMask) { return false; }
			}

			return true;
		}
	}
}
