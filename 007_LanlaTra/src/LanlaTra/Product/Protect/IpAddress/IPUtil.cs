/*
 * Turns an IPFilter's address text into an IpBlocklistEntry and tests addresses against such
 * entries. The text may be a bare address or an address with a /prefix, and a prefix also gets a
 * network-order mask. ConvertToBlocklistEntry returns null for any text it cannot parse, so
 * callers drop nulls before matching. The string matching overload parses its input and defers to
 * the IPAddress overload. That overload compares bare entries exactly and sends prefixed entries
 * to IpMaskMatches.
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
            string remoteIP = ipFilter.IP;

            if (string.IsNullOrEmpty(remoteIP))
            {
                return null;
            }

            bool containsMask = remoteIP.Contains("/");
            string address = containsMask ? remoteIP.Substring(0, remoteIP.IndexOf("/", StringComparison.Ordinal)) : remoteIP;

            if (!IPAddress.TryParse(address, out IPAddress ipAddress))
            {
                return null;
            }

            if (!containsMask)
            {
                return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, remoteIP, ipAddress, null);
            }

            // The text after the first slash must be an integer prefix length, or the filter
            // yields no entry.
            if (!int.TryParse(remoteIP.Substring(remoteIP.IndexOf("/", StringComparison.Ordinal) + 1), out int maskLength))
            {
                return null;
            }

            byte[] maskBytes;

            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // A zero-length prefix is rejected, as is anything beyond 128 bits.
                if (maskLength <= 0 || maskLength > 128)
                {
                    return null;
                }

                maskBytes = new byte[16];

                for (int i = 0; i < 16; i++)
                {
                    int bitsHandledSoFar = i * 8;

                    // Bytes wholly past the prefix are 0 and bytes wholly inside it are 255, so
                    // only the one partial byte reaches the shift below.
                    if (maskLength <= bitsHandledSoFar)
                    {
                        maskBytes[i] = 0;
                        continue;
                    }

                    int maxBits = bitsHandledSoFar + 8;
                    int numBitsInThisOctet = maskLength % 8;

                    if (maskLength >= maxBits)
                    {
                        maskBytes[i] = 255;
                        continue;
                    }

                    // Example /20: byte 2 holds 20 % 8 = 4 prefix bits, 255 << 4 = 0xFF0, and
                    // masking with 0xFF keeps 0xF0.
                    int octet = 255 << (8 - numBitsInThisOctet);

                    maskBytes[i] = (byte)(octet & 0xFF);
                }
            }
            else if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                if (maskLength <= 0 || maskLength > 32)
                {
                    return null;
                }

                // Example /24: a shift of 8 gives 0xFFFFFF00, and the 1 to 32 range check keeps
                // the shift below 32.
                int rightShiftAmount = 32 - maskLength;
                uint maskInt = uint.MaxValue << rightShiftAmount;
                maskBytes = BitConverter.GetBytes(maskInt);

                // BitConverter yields host byte order, so reversing on little-endian hosts gives
                // FF FF FF 00 in network order, matching GetAddressBytes.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(maskBytes);
                }
            }
            else
            {
                // Address families other than IPv4 and IPv6 get no entry.
                return null;
            }

            return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, remoteIP, ipAddress, maskBytes);
        }

        public static bool IpAddressMatchesBlocklistEntry(string ipAddressString, IpBlocklistEntry blocklistEntry)
        {
            if (string.IsNullOrEmpty(ipAddressString)
                || !IPAddress.TryParse(ipAddressString, out IPAddress ipAddress))
            {
                return false;
            }

            return IpAddressMatchesBlocklistEntry(ipAddress, blocklistEntry);
        }

        public static bool IpAddressMatchesBlocklistEntry(IPAddress ipAddress, IpBlocklistEntry blocklistEntry)
        {
            if ((ipAddress == null)
                || blocklistEntry == null)
            {
                return false;
            }

            if (blocklistEntry.IsMask)
            {
                // The entry's Bytes are the address as written, not pre-masked, so IpMaskMatches
                // masks both sides.
                return IpMaskMatches(ipAddress.GetAddressBytes(), blocklistEntry.Bytes, blocklistEntry.MaskBytes);
            }

            return ipAddress.Equals(blocklistEntry.IpAddress);
        }

        public static bool IpMaskMatches(byte[] ipAddressBytes, byte[] networkAddressBytes, byte[] maskBytes)
        {
            int lengthOfIpAddress = ipAddressBytes.Length;

            // Only the candidate and mask lengths are compared, so an IPv4 address against an IPv6
            // prefix entry (4 vs 16 bytes) never matches.
            if (lengthOfIpAddress != maskBytes.Length)
            {
                return false;
            }

            for (int i = 0; i < ipAddressBytes.Length; i++)
            {
                byte maskedIpAddresByte = (byte)(ipAddressBytes[i] & maskBytes[i]);
                byte maskedNetworkAddresByte = (byte)(networkAddressBytes[i] & maskBytes[i]);

                if (maskedIpAddresByte != maskedNetworkAddresByte)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
