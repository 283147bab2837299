/*
 * Turns configured IP filters into blocklist entries and tests addresses against them. A filter is
 * either a bare address or an address with a "/size" suffix, and the suffix becomes a byte mask in
 * network order. Matching compares the mask bits when the entry has a mask, and compares the exact
 * address when it does not. Any unparsable address, size or family gives null or false rather than
 * an exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Product.Protect.IpAddress
{
    public static class IPUtil
    {
        public static IpBlocklistEntry ConvertToBlocklistEntry(IPFilter ipFilter)
        {
            var stringAddress = ipFilter.IP;
            if (string.IsNullOrEmpty(stringAddress)) return null;
            // At Server filter, mask is always "/"
            var isMask = stringAddress.Contains("/");
            // With a suffix, only the text before the first slash must parse as an address. The
            // size after it is parsed separately.
            if (
                !(
                    IPAddress.TryParse(
                        isMask ? stringAddress.Substring(0, stringAddress.IndexOf("/", StringComparison.Ordinal)) : stringAddress,
                        out IPAddress ipAddress)))
            {
                return null;
            }

            // An entry without a suffix carries a null mask, which leaves IsMask false.
            if (!isMask)
                return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, stringAddress,ipAddress, null);

            if (!int.TryParse(stringAddress.Substring(stringAddress.IndexOf("/", StringComparison.Ordinal) + 1), out int maskSize))
                return null;

            byte[] result;
            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // A size of zero is rejected as well, so no entry can match every address.
                if (maskSize <= 0 || maskSize > 128)
                {
                    return null;
                }

                result = new byte[16];
                // Bytes wholly under the size become 255, the byte where the size ends keeps its
                // top lastMask bits, and later bytes become 0. For /20, byte 2 has lastMask 4, so
                // 255 << 4 cut to 8 bits is 0xF0. For /24, lastMask is 0 and the %8 makes the
                // shift 0, giving 255.
                for (int i = 0, maskedBits, remainingBits, lastMask; i < 16; i++)
                {
                    maskedBits = i * 8;
                    remainingBits = maskedBits + 8;
                    if (maskSize > maskedBits && maskSize <= remainingBits)
                    {
                        lastMask = maskSize % 8;
                        result[i] = (byte)(255 & (255 << ((8 - lastMask) % 8)));
                    }
                    else if (maskSize > maskedBits)
                    {
                        result[i] = 255;
                    }
                    else
                    {
                        result[i] = 0;
                    }
                }
            } 
            else if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                if (maskSize <= 0 || maskSize > 32)
                {
                    return null;
                }

                // For /24, UInt32.MaxValue << 8 is 0xFFFFFF00. GetBytes returns host order, so on
                // little-endian machines the array is reversed to FF FF FF 00, which matches the
                // order of GetAddressBytes.
                result = BitConverter.GetBytes(UInt32.MaxValue << (32 - maskSize));
                if (BitConverter.IsLittleEndian) Array.Reverse(result);
            } else
            {
                return null;
            }

            return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, stringAddress, ipAddress, result);
        }

        public static bool IpAddressMatchesBlocklistEntry(string ipAddressString, IpBlocklistEntry blocklistEntry)
        {
            if (string.IsNullOrEmpty(ipAddressString))
            {
                return false;
            }

            if (!(IPAddress.TryParse(ipAddressString, out IPAddress ipAddress)))
            {
                return false;
            }

            return IpAddressMatchesBlocklistEntry(ipAddress, blocklistEntry);
        }

        public static bool IpAddressMatchesBlocklistEntry(
            IPAddress ipAddress, IpBlocklistEntry blocklistEntry)
        {
            if (ipAddress == null || blocklistEntry == null)
            {
                return false;
            }

            if (blocklistEntry.IsMask)
            {
                return IpMaskMatches(
                    ipAddress.GetAddressBytes(), blocklistEntry.Bytes, blocklistEntry.MaskBytes);
            }

            // An entry without a mask matches only the identical address.
            return ipAddress.Equals(blocklistEntry.IpAddress);
        }

        public static bool IpMaskMatches(byte[] ipAddressBytes, byte[] networkAddressBytes, byte[] maskBytes)
        {
            if (ipAddressBytes.Length != maskBytes.Length)
            {
                return false;
            }

            for (var i = 0; i < ipAddressBytes.Length; i++)
            {
                var ipBits = ipAddressBytes[i] & maskBytes[i];
                var maskBits = networkAddressBytes[i] & maskBytes[i];
                if (ipBits != maskBits)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
