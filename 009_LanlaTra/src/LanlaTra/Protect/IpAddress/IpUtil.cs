/*
 * Turns filter strings from the server into IpBlocklistEntry objects and tests request addresses
 * against them. A filter is either a bare address or "address/prefix". A prefix becomes a byte
 * mask as long as the address: 4 bytes for IPv4 and 16 for IPv6. Matching parses the request
 * address, then compares masked bytes when the entry has a mask and uses exact equality otherwise.
 * Input that cannot be parsed gives null or false instead of an exception.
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
            string blocklistIpAddress = ipFilter.IP;
            if (string.IsNullOrEmpty(blocklistIpAddress))
            {
                return null;
            }
            bool containsSlash = blocklistIpAddress.Contains("/");
            IPAddress blocklistParseResult;
            if (!IPAddress.TryParse(containsSlash ? blocklistIpAddress.Substring(0, blocklistIpAddress.IndexOf("/", StringComparison.Ordinal)) : 
                    blocklistIpAddress, out blocklistParseResult))
            {
                return null;
            }
            // Far shot here, but helps performance by not doing any of the mask calculations on it if we don't mask
            if (!containsSlash)
            {
                // A filter without a prefix gets no mask, so matching later uses plain address
                // equality.
                return new IpBlocklistEntry(filterId: ipFilter.Id, filterName: ipFilter.Name, uuid: ipFilter.Uuid,
                    stringAddress: blocklistIpAddress, ipAddress: blocklistParseResult, maskBytes: null);
            } 
                
            int maskRange = 0;
            byte[] maskBytes = null;
            if (int.TryParse(blocklistIpAddress.Substring(blocklistIpAddress.IndexOf("/", StringComparison.Ordinal) + 1),
                    out maskRange))
            {
                if (blocklistParseResult.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Only prefixes from 1 to 128 are accepted. A prefix of 0 is rejected like any
                    // other out-of-range value.
                    if (maskRange <= 0 || maskRange > 128)
                    {
                        return null;
                    }
                    int bits = maskRange;
                    maskBytes = new byte[16];
                    // Byte i covers prefix bits i*8 to i*8+8. Example for /68: bytes 0 to 7 are
                    // 0xff. Byte 8 holds the boundary, with shift (8-4)%8=4, so 0xff<<4 gives
                    // 0xf0. Bytes 9 to 15 are 0x00.
                    for (int i = 0; i < 16; i++)
                    {
                        int byteStart = i * 8;
                        int byteEnd = byteStart + 8;
                        if (bits > byteStart && bits <= byteEnd)
                        {
                            // When the prefix ends exactly on the byte's end, as with /64 at byte
                            // 7, the shift is (8-0)%8=0 and the byte becomes 0xff.
                            int shift = (8 - bits % 8) % 8;
                            int mask = 0xff << shift;
                            maskBytes[i] = (byte)(0xff & mask);
                        }   
                        else if (bits > byteStart)
                        {
                            // valid bits in the byte
                            maskBytes[i] = 0xff;
                        }
                        else
                        {
                            maskBytes[i] = 0x00;
                        }
                    }
                }
                else if (blocklistParseResult.AddressFamily == AddressFamily.InterNetwork)
                {
                    // IPv4 prefixes must be from 1 to 32.
                    if (maskRange <= 0 || maskRange > 32)
                    {
                        return null;
                    }
                    // https://stackoverflow.com/a/3654201
                    maskBytes = BitConverter.GetBytes(UInt32.MaxValue << (32 - maskRange));
                    // GetBytes returns host byte order. Reversing on little-endian machines gives
                    // network order, which matches GetAddressBytes. For /24, 0xFFFFFFFF<<8 gives
                    // FF FF FF 00.
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(maskBytes);
                    }
                }
                else
                {
                    // Address families other than IPv4 and IPv6 are rejected.
                    return null;
                }
            }
            else
            {
                // A prefix that is not numeric makes the whole filter invalid.
                return null;
            }
            return new IpBlocklistEntry(filterId: ipFilter.Id, filterName: ipFilter.Name, uuid: ipFilter.Uuid,
                stringAddress: blocklistIpAddress, ipAddress: blocklistParseResult, maskBytes: maskBytes);
        }

        public static bool IpAddressMatchesBlocklistEntry(string ipAddressString, IpBlocklistEntry blocklistEntry)
        {
            IPAddress requestIp;
            if (!IPAddress.TryParse(ipAddressString, out requestIp))
            {
                return false;
            }
            if (blocklistEntry.IsMask)
            {
                // An IPv4 request tested against an IPv6 mask, or the reverse, fails the length
                // check in IpMaskMatches.
                return IpMaskMatches(requestIp.GetAddressBytes(), blocklistEntry.Bytes, blocklistEntry.MaskBytes);
            }
            
            // A filter without a mask needs the request address to equal the stored address
            // exactly.
            return requestIp.Equals(blocklistEntry.IpAddress);
        }
        
        // Determine if request ip matches blocklist entry, taking mask into account
        public static bool IpMaskMatches(byte[] ipAddressBytes, byte[] networkAddressBytes, byte[] maskBytes)
        {
            // The mask length picks the family. Addresses of a different length never match.
            int ipFamilyLength = ipAddressBytes.Length;
            if (ipFamilyLength != maskBytes.Length)
            {
                return false;
            }
            for (int i = 0; i < ipAddressBytes.Length; i++)
            {
                if ((ipAddressBytes[i] & maskBytes[i]) != (networkAddressBytes[i] & maskBytes[i]))
                {
                    // IP doesn't match blocklist entry
                    return false;
                }
            }
            return true;
        }
    }
}
