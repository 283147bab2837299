#nullable enable
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

/// <summary>
/// Inventory report for a metric period. Apart from the components list, the lists are declared
/// non-null but are never initialized here, so callers must set them before serializing.
/// </summary>
[DataContract]
public class InventoryActivity
{
    /// <summary>
    /// Gets or sets a list of the detected browsers.
    /// </summary>
    [DataMember(Name = "browsers")]
    public List<string> Browsers { get; set; }

    /// <summary>
    /// Gets or sets a list of the detected technologies (eg, ReactJS, WCF, etc.)
    /// </summary>
    [DataMember(Name = "technologies")]
    public List<string> Technologies { get; set; }

    /// <summary>
    /// Gets or sets a list of the distinct API endpoints seen.
    /// </summary>
    [DataMember(Name = "urls")]
    public List<string> Urls { get; set; }

    /// <summary>
    /// Gets or sets a list of the architecture components called/used
    /// </summary>
    [DataMember(Name = "architecture")]
    public List<ApplicationInventoryComponent>? ArchitectureComponents { get; set; }

    /// <summary>
    /// Gets or sets counts the number of queries made by the request.
    /// </summary>
    [DataMember(Name = "queries")]
    public int QueryCount { get; set; }

    /// <summary>
    /// Gets or sets counts the number of http requests made by the request.
    /// </summary>
    [DataMember(Name = "httpCalls")]
    public int HttpCallCount { get; set; }

    /// <summary>
    /// Gets or sets counts the number of request made to the application (not including those above).
    /// </summary>
    [DataMember(Name = "urlCount")]
    public int RequestCount { get; set; }

    /// <summary>
    /// Gets or sets the duration the inventory events in milliseconds.
    /// </summary>
    [DataMember(Name = "activityDuration")]
    public long ActivityDurationMs { get; set; }
}
