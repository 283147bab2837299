/*
 * Turns IP filter rules of the form address or address/prefix into IpBlocklistEntry objects and
 * tests client addresses against them. Conversion parses the address and then builds a
 * network-order mask sized to the address family. Any parse failure or out-of-range prefix yields
 * null, so callers can drop the rule. Matching reparses the client string and then compares either
 * exact addresses or masked bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.IpAddress
{
	public static class IPUtil
	{
		public static IpBlocklistEntry ConvertToBlocklistEntry(IPFilter ipFilter)
		{
			string ruleValue = ipFilter.IP;
			if (string.IsNullOrEmpty(ruleValue))
			{
				return null;
			}

			bool isMask = ruleValue.Contains("/");
			string ruleValueForAddress = isMask ? ruleValue.Substring(0, ruleValue.IndexOf("/", StringComparison.Ordinal)) : ruleValue;
			if (IPAddress.TryParse(ruleValueForAddress, out IPAddress ipAddress) == false)
			{
				return null;
			}

			if (isMask == false)
			{
				return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, ruleValue, ipAddress, null);
			}

			int maskValue = 0;
			byte[] maskBytes = null;
			if (int.TryParse(ruleValue.Substring(ruleValue.IndexOf("/", StringComparison.Ordinal) + 1), out maskValue) == false)
			{
				return null;
			}

			if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
			{
				if (maskValue <= 0 || maskValue > 128)
				{
					return null;
				}

				maskBytes = new byte[16];
				int startBitIndexOfByte = 0;
				int endBitIndexOfByte = 7;
				for (int j = 0; j < 16; j++)
				{
					startBitIndexOfByte = j * 8;
					endBitIndexOfByte = startBitIndexOfByte + 8;
					// Example for /20: bytes 0 and 1 become 0xff, and byte 2 holds the boundary,
					// so 4 bits give 0xff << 4 masked to 0xf0. Bytes 3 to 15 stay 0x00.
					if (maskValue > startBitIndexOfByte && maskValue <= endBitIndexOfByte)
					{
						int numMaskingBits = maskValue - startBitIndexOfByte;
						int startingByte = 0xff << (8 - numMaskingBits);
						maskBytes[j] = (byte)(0xff & startingByte);
					}
					else if (maskValue > startBitIndexOfByte)
					{
						maskBytes[j] = 0xff;
					}
					else
					{
						maskBytes[j] = 0x00;
					}
				}
			}
			else if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
			{
				if (maskValue <= 0 || maskValue > 32)
				{
					return null;
				}

				// For /24, uint.MaxValue << 8 is 0xFFFFFF00. On little-endian hosts GetBytes
				// yields 00 FF FF FF, so the reverse restores network order FF FF FF 00.
				maskBytes = BitConverter.GetBytes(uint.MaxValue << (32 - maskValue));
				if (BitConverter.IsLittleEndian)
				{
					Array.Reverse(maskBytes);
				}
			}
			else
			{
				return null;
			}

			return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, ruleValue, ipAddress, maskBytes);
		}

		public static bool IpAddressMatchesBlocklistEntry(string ipAddressString, IpBlocklistEntry blocklistEntry)
		{
			if (IPAddress.TryParse(ipAddressString, out IPAddress ipAddressToCheck) == false)
			{
				return false;
			}

			if (blocklistEntry.IsMask)
			{
				return IpMaskMatches(ipAddressToCheck.GetAddressBytes(), blocklistEntry.Bytes, blocklistEntry.MaskBytes);
			}
			else
			{
				return ipAddressToCheck.Equals(blocklistEntry.IpAddress);
			}
		}

		public static bool IpMaskMatches(byte[] ipAddressBytes, byte[] networkAddressBytes, byte[] maskBytes)
		{
			if (ipAddressBytes.Length != maskBytes.Length)
			{
				return false;
			}

			for (int i = 0; i < ipAddressBytes.Length; i++)
			{
				if ((ipAddressBytes[i] & maskBytes[i]) != (networkAddressBytes[i] & maskBytes[i]))
				{
					return false;
				}
			}

			return true;
		}
	}
}
