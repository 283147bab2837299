using Telrario.DalteNo.TeamServerMessages;
using System;
using System.Net;
using System.Net.Sockets;

namespace LanlaTra.Protect
{
    public static class IPUtil
    {
        /// <summary>
        /// Returns null for an empty address, an unparsable base address, a non-integer prefix, a
        /// prefix out of range for the family, or a family other than IPv4/IPv6. StringAddress
        /// always keeps the full text, including any "/prefix".
        /// </summary>
        public static IpBlocklistEntry ConvertToBlocklistEntry(IPFilter ipFilter)
        {
            string address = ipFilter.IP;
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }

            // You add an IP address or address range in CIDR notation to denylist this address only
            bool isMask = address.Contains("/");

            IPAddress result;
            if (!IPAddress.TryParse(isMask ? address.Substring(0, address.IndexOf("/", 
                    StringComparison.Ordinal)) : address, out result))
            {
                return null;
            }

            if (!isMask)
            {
                return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, 
                    ipFilter.Uuid, address, result, null);
            }

            int networkBitLength = 0;
            bool parsedMask = int.TryParse(address.Substring(address.IndexOf("/", 
                StringComparison.Ordinal) + 1), out networkBitLength);

            byte[] maskBytes = null;
            if (!parsedMask)
            {
                return null;
            }

            if (result.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // A prefix of 0 is rejected, so no mask entry ever covers every address.
                if (networkBitLength <= 0 || networkBitLength > 128)
                {
                    return null;
                }

                // build mask bit array. 1 represents significant bit
                int maskBitArray = networkBitLength;
                maskBytes = new byte[16]; // 16 bytes of a 128 bit address
                int upperLim = 0;
                int lowerLim = 7;
                // Byte i covers bits i*8 up to i*8+8. Bytes fully inside the prefix get 0xFF, the
                // byte holding the prefix end gets its top rem bits set, and later bytes get 0x00.
                // For /68, bytes 0-7 are 0xFF, byte 8 has rem 4 and becomes 0xF0, and bytes 9-15
                // are 0x00.
                for (int i = 0; i < 16; i++)
                {
                    upperLim = i * 8;
                    lowerLim = upperLim + 8;
                    if (maskBitArray > upperLim && maskBitArray <= lowerLim)
                    {
                        int rem = maskBitArray - upperLim;
                        int t1 = 0;
                        int mask = 0xFF;
                        // Shifting 0xFF left by 8-rem and then masking with 0xFF drops the bits
                        // pushed past the byte. With rem 4 this gives 0xFF0 & 0xFF = 0xF0, and
                        // with rem 8 it gives 0xFF.
                        t1 = mask << (8 - rem);
                        maskBytes[i] = (byte)(mask & t1);
                    }
                    else if (maskBitArray > upperLim)
                    {
                        maskBytes[i] = 0xFF;
                    }
                    else
                    {
                        maskBytes[i] = 0x00;
                    }
                }
            }
            else if (result.AddressFamily == AddressFamily.InterNetwork)
            {
                if (networkBitLength <= 0 || networkBitLength > 32)
                {
                    return null;
                }

                // Shifting all ones left by 32-n leaves the top n bits set, so /24 gives
                // 0xFFFFFF00. Because n is at least 1, the shift count stays at most 31.
                maskBytes = BitConverter.GetBytes(uint.MaxValue << (32 - networkBitLength));
                // GetBytes follows machine byte order. Reversing on little-endian machines yields
                // 255,255,255,0 for /24, the big-endian order of GetAddressBytes.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(maskBytes);
                }
            }
            else
            {
                return null;
            }

            return new IpBlocklistEntry(ipFilter.Id, ipFilter.Name, 
                ipFilter.Uuid, address, result, maskBytes); 
        }

        /// <summary>
        /// Given an IP address in string form, see whether the parsed IPAddress
        /// matches the given IpBlocklistEntry.
        /// </summary>
        /// <param name="ipAddressString">Like "1.2.3.4"</param>
        /// <param name="blocklistEntry">Maybe a mask</param>
        /// <returns></returns>
        public static bool IpAddressMatchesBlocklistEntry(
            string ipAddressString, IpBlocklistEntry blocklistEntry)
        {
            IPAddress argumentIpAddress;
            // Input that does not parse as an address never matches.
            if (!IPAddress.TryParse(ipAddressString, out argumentIpAddress))
            {
                return false;
            }

            if (blocklistEntry.IsMask)
            {
                return IpMaskMatches(argumentIpAddress.GetAddressBytes(), blocklistEntry.Bytes, blocklistEntry.MaskBytes);
            }

            // Plain IP comparison
            return argumentIpAddress.Equals(blocklistEntry.IpAddress);
        }

        /// <summary>
        /// Check if the given IP (as byte) are matched by IP and mask (as bytes)
        /// </summary>
        /// <param name="ipAddressBytes"></param>
        /// <param name="networkAddressBytes"></param>
        /// <param name="maskBytes"></param>
        /// <returns></returns>
        public static bool IpMaskMatches(byte[] ipAddressBytes, byte[] networkAddressBytes, byte[] maskBytes)
        {
            // An IPv4 address checked against an IPv6 mask (4 versus 16 bytes) fails here instead
            // of comparing mismatched arrays.
            if (ipAddressBytes.Length != maskBytes.Length) {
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
