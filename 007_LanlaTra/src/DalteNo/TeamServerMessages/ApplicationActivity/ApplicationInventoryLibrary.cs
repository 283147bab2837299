using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

/// <summary>
/// One library seen during inventory, identified by its SHA-1 hash, with how often it was
/// encountered.
/// </summary>
[DataContract]
public class ApplicationInventoryLibrary
{

    /// <summary>
    /// Specifies the library that was encountered during the inventory phase.
    /// </summary>
    [DataMember(Name = "sha1")]
    public string Sha1 { get; set; }

    /// <summary>
    /// Specifies the number of times this library was encountered during the inventory phase.
    /// </summary>
    [DataMember(Name = "count")]
    public long Count { get; set; }
}
