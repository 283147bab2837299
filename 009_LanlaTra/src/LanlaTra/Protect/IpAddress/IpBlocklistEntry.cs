/*
 * Holds one IP filter in fields set only in the constructor: its id, name and uuid, the original
 * filter text, the parsed address, the address bytes and an optional netmask. IPUtil creates these
 * entries and matches against them. It compares masked Bytes when IsMask is set, and otherwise
 * checks exact equality with IpAddress.
 */
using System.Net;

namespace LanlaTra.Protect.IpAddress
{
    public class IpBlocklistEntry
    {
        private readonly long filterId;
        private readonly string filterName;
        private readonly string uuid;
        private readonly IPAddress ipAddress;
        private readonly string stringAddress;
        private readonly byte[] bytes;
        private readonly byte[] maskBytes;
        private readonly bool isMask;

        public IpBlocklistEntry(long filterId, string filterName, string uuid, string stringAddress,
                                IPAddress ipAddress, byte[] maskBytes)
        {
            this.filterId = filterId;
            this.filterName = filterName;
            this.uuid = uuid;
            this.ipAddress = ipAddress;
            this.stringAddress = stringAddress;
            // The address bytes are taken once here, so each match reuses them. A null ipAddress
            // throws at this point.
            bytes = ipAddress.GetAddressBytes();
            // IsMask is true exactly when mask bytes were supplied, which is only for filters
            // written with a "/prefix".
            if (maskBytes != null)
            {
                isMask = true;
            }
            this.maskBytes = maskBytes;
        }

        public long FilterId
        {
            get { return filterId; }
        }

        public string FilterName
        {
            get { return filterName; }
        }

        public string Uuid
        {
            get { return uuid; }
        }

        public IPAddress IpAddress
        {
            get { return ipAddress; }
        }

        public byte[] Bytes
        {
            get { return bytes; }
        }

        public byte[] MaskBytes
        {
            get { return maskBytes; }
        }

        public bool IsMask
        {
            get { return isMask; }
        }

        public string StringAddress
        {
            get { return stringAddress; }
        }
    }
}
