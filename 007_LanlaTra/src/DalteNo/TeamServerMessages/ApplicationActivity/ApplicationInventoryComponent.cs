/*
 * Describes one component as an immutable record whose five string fields serialize under
 * camelCase contract names; record equality compares all five.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

[DataContract]
public record ApplicationInventoryComponent
{
    public ApplicationInventoryComponent(string url, string type, string remoteHost, string remotePort, string vendor)
    {
        Url = url;
        Type = type;
        RemoteHost = remoteHost;
        RemotePort = remotePort;
        Vendor = vendor;
    }

    /// <summary>
    /// Lets object initializers set only the needed init properties; any left unset stay null.
    /// </summary>
    public ApplicationInventoryComponent()
    {
    }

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
}
