using System.Net;
using System.Net.Sockets;

namespace LanlaTra.Protect
{
    /// <summary>
    /// A mostly immutable structure that stores the relevant parts of 
    /// an IP denylist entry.
    /// </summary>
    public class IpBlocklistEntry
    {
        /// <summary>
        /// Constructor that takes the customer supplied name and an IP address or 
        /// mask associated with this denylist entry.
        /// </summary>
        /// <param name="filterName"></param>
        /// <param name="ipAddress"></param>
        public IpBlocklistEntry(long filterId, string filterName, 
            string uuid, string stringAddress,
            IPAddress ipAddress, byte[] maskBytes)
        {
            // Every property is set only here through private setters, so an entry stays fixed
            // after construction apart from the contents of the byte arrays it holds.
            FilterId = filterId;
            FilterName = filterName;
            Uuid = uuid;
            IpAddress = ipAddress;
            StringAddress = stringAddress;
            // ipAddress must be non-null. Bytes is computed once so that mask checks compare raw
            // bytes without converting the address on every request.
            Bytes = ipAddress.GetAddressBytes();
            // A null maskBytes marks a single-address entry. Any non-null array, even an empty
            // one, makes the entry a network range.
            if (maskBytes != null)
            {
                IsMask = true;
                MaskBytes = maskBytes;
            } else {
                // MaskBytes stays null in this branch, so callers must check IsMask before reading
                // it.
                IsMask = false;
            }
        }        

        /// <summary>
        /// Id from the TS
        /// </summary>
        public long FilterId { get; private set; }
        /// <summary>
        /// Name set by the customer for this IP Filter
        /// </summary>
        public string FilterName { get; private set; }
        /// <summary>
        /// UUID set by the TS
        /// </summary>
        public string Uuid { get; private set; }
        /// <summary>
        /// The IP Address that this entry represents.
        /// </summary>
        public IPAddress IpAddress { get; private set; }
        /// <summary>
        /// A byte representation of the IpAddress property.
        /// </summary>
        public byte[] Bytes { get; private set; }
        /// <summary>
        /// A byte representation of the mask if the filter is 
        /// a network store a filter.
        /// </summary>
        public byte[] MaskBytes { get; private set; }
        /// <summary>
        /// Whether the filter is a mask.
        /// </summary>
        public bool IsMask { get; private set; }
        /// <summary>
        /// The string we got from the TS
        /// </summary>
        public string StringAddress { get; private set; }
    }
}
