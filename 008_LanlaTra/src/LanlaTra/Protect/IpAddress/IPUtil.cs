using System;
using System.Net;
using System.Net.Sockets;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.IpAddress
{
    public static class IPUtil
    {
        /// <summary>
        /// Returns null for an empty, unparsable or out-of-range filter, so callers get no entry
        /// for it.
        /// </summary>
        public static IpBlocklistEntry ConvertToBlocklistEntry(IPFilter ipFilter)
        {
            var ipString = ipFilter.IP;

            // Check to see if we have been given null or empty
            if (string.IsNullOrEmpty(ipString))
            {
                return null;
            }

            // Does this IP specifier contain a mask?  If so, we'll have to break up and process the IP and mask.
            var containsMask = ipString.Contains(@"/");

            // Remove mask to parse out the base IP address
            if (!IPAddress.TryParse(containsMask ? ipString.Substring(0, ipString.IndexOf(@"/", StringComparison.Ordinal)) : ipString,
                out var ipAddress))
            {
                // give up because this is an invalid specifier
                return null;
            }

            // Non-mask address, so no more processing needed
            if (!containsMask)
            {
                return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, ipString, ipAddress, null);
            }

            // Pull out the mask
            if (!int.TryParse(ipString.Substring(ipString.IndexOf(@"/", StringComparison.Ordinal) + 1), out var mask))
            {
                return null;
            }

            // Now we want turn mask bits into a byte array to later compare against inbound IPs.  This will go through a bit of
            // gyration to ensure that it's also in the correct network byte order.

            byte[] maskBytes;

            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // /0 is rejected, so a range entry always fixes at least one leading bit.
                if (mask <= 0 || mask > 128)
                {
                    return null;
                }

                maskBytes = new byte[16];

                // E.g. mask 20: bytes 0-1 are 255, byte 2 is 0xF0, the rest 0.
                for (var i = 0; i < 16; i++)
                {
                    var startBit = i * 8;
                    var endBit = startBit + 8;

                    if (mask <= startBit || mask > endBit)
                    {
                        // Byte lies entirely inside or outside of the mask
                        maskBytes[i] = mask > startBit ? (byte)255 : (byte)0;
                    }
                    else
                    {
                        // Mask ends within this byte, so keep only its leading bits
                        var bits = 255 << (endBit - mask);
                        // 255 & keeps the low byte of the shifted int; 255 << 4 is 0xFF0, giving
                        // 0xF0.
                        maskBytes[i] = (byte)(255 & bits);
                    }
                }
            }
            else if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                // Besides the range, this keeps the shift below 32; C# masks a uint shift count to
                // five bits, so /0 would act like /32.
                if (mask <= 0 || mask > 32)
                {
                    return null;
                }

                // Subtraction binds before the shift: /24 gives 0xFFFFFF00.
                maskBytes = BitConverter.GetBytes(0xffffffff << 32 - mask);   // e.g.: 32 - mask will give us our bit mask

                // If we're little endian, then we need to reverse to get the "big endian" order
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(maskBytes);
                }
            }
            else
            {
                return null;
            }

            return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, ipFilter.Uuid, ipString, ipAddress, maskBytes);
        }

        public static bool IpAddressMatchesBlocklistEntry(string ipAddressString, IpBlocklistEntry blocklistEntry)
        {
            if (string.IsNullOrEmpty(ipAddressString))
            {
                return false;
            }

            if (!IPAddress.TryParse(ipAddressString, out var ipAddress))
            {
                return false;
            }

            return IpAddressMatchesBlocklistEntry(ipAddress, blocklistEntry);
        }

        public static bool IpAddressMatchesBlocklistEntry(IPAddress ipAddress, IpBlocklistEntry blocklistEntry)
        {
            if (ipAddress == null || blocklistEntry == null)
            {
                return false;
            }

            if (blocklistEntry.IsMask)
            {
                return IpMaskMatches(ipAddress.GetAddressBytes(), blocklistEntry.Bytes, blocklistEntry.MaskBytes);
            }

            // Without a mask, only an exact address of the same family matches.
            return ipAddress.Equals(blocklistEntry.IpAddress);
        }

        public static bool IpMaskMatches(byte[] ipAddressBytes, byte[] networkAddressBytes, byte[] maskBytes)
        {
            var ipAddrLen = ipAddressBytes.Length;
            var maskBytesLen = maskBytes.Length;

            // An IPv4 address never matches an IPv6 range and vice versa, since byte counts
            // differ.
            if (ipAddrLen != maskBytesLen)
            {
                return false;
            }

            for (var i = 0;i < ipAddressBytes.Length;i++)
            {
                var ipResult = ipAddressBytes[i] & maskBytes[i];
                var networkResult = networkAddressBytes[i] & maskBytes[i];

                if (ipResult != networkResult)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
