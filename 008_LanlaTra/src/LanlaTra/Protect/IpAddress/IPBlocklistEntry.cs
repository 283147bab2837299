/*
 * Holds one parsed blocklist filter: its id, name and uuid, the address as given text and as an
 * IPAddress, the address bytes, and optional mask bytes. A non-null mask marks the entry as a
 * network range rather than a single address.
 */
using System.Net;

namespace LanlaTra.Protect.IpAddress
{
    public class IpBlocklistEntry
    {
        public IpBlocklistEntry(long filterId, string filterName, string uuid, string stringAddress, IPAddress ipAddress,
                                byte[] maskBytes)
        {
            FilterId      = filterId;
            FilterName    = filterName;
            Uuid          = uuid;
            StringAddress = stringAddress;
            IpAddress     = ipAddress;
            // Address bytes are taken once at construction, so later range comparisons read them
            // without calling GetAddressBytes again.
            Bytes         = ipAddress.GetAddressBytes();

            // A null mask means an exact single-address entry, and MaskBytes then stays null.
            if (maskBytes != null)
            {
                IsMask     = true;
                MaskBytes  = maskBytes;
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

        public byte[] Bytes { get; }   // Bytes of the IP address (not the mask)

        public byte[] MaskBytes { get; }   // Bytes of the mask, if any

        public bool IsMask { get; }

        public string StringAddress { get; }
    }
}
