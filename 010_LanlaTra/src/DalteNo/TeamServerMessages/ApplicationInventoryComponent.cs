/*
 * Data-contract record describing one component in the application inventory: its URL, type,
 * remote host and port, and vendor. The constructor fills all five values at once; the empty
 * constructor leaves them unset so they can be filled later, and ToString prints them in record
 * style.
 */
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public record ApplicationInventoryComponent
    {
        [DataMember(Name = "url")]
        public string Url { get; init; }

        [DataMember(Name = "type")]
        public string Type { get; init; }

        [DataMember(Name = "remoteHost")]
        public string RemoteHost { get; init; }

        [DataMember(Name = "remotePort")]
        public string RemotePort { get; init; }

        [DataMember(Name = "vendor")]
        public string Vendor { get; init; }

        /// <summary>
        /// RemotePort is stored as a string, so a port is passed as text, for example "443".
        /// </summary>
        public ApplicationInventoryComponent(string url, string type,
            string remoteHost, string remotePort, string vendor)
        {
            Url = url;
            Type = type;
            RemoteHost = remoteHost;
            RemotePort = remotePort;
            Vendor = vendor;
        }

        /// <summary>
        /// Leaves every property null; the init accessors still allow values to be set in an object
        /// initializer.
        /// </summary>
        public ApplicationInventoryComponent()
        {
        }

        /// <summary>
        /// Builds the usual record text by letting PrintMembers write the public properties, e.g.
        /// "ApplicationInventoryComponent { Url = u, Type = t, RemoteHost = h, RemotePort = 80,
        /// Vendor = v }". The extra space before "}" is added only when PrintMembers reports that
        /// it wrote something.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("ApplicationInventoryComponent");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(" ");
            }
            builder.Append("}");
            return builder.ToString();
        }
    }
}
