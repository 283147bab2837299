using DalteNo.TeamServerMessages.ServerStartup;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerSupplementalData {
  /// <summary>
  /// FrameworkVersionData is a class encapsulating the version number and potentially a
  /// service pack.
  /// </summary>
  public class FrameworkVersionData {
    /// <summary>
    /// Gets the framework version.
    /// </summary>
    /// <value>The framework version.</value>
    public Version Version { get; set; }
    /// <summary>
    /// Gets the framework service pack.
    /// </summary>
    /// <value>The service pack.</value>
    public string ServicePack { get; set; }
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="v">Framework version</param>
    /// <param name="sp">Framework service pack</param>
    public FrameworkVersionData(Version v, string sp) {
      // Both values are stored as given; either may be null.
      Version = v;
      ServicePack = sp;
    }
    /// <summary>
    /// Returns the version and service package as a String
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
      // Example: 4.8 with "1" gives "4.8 SP1". With no service pack, a null Version gives null
      // rather than an empty string.
      return string.IsNullOrEmpty(ServicePack) ? Version == null ? null : $"{Version}" : $"{Version} SP{ServicePack}";
    }
  }



  /// <summary>
  /// Plain holder with no serialization attributes; BaseLine differs in case from
  /// SamplingSettings.Baseline.
  /// </summary>
  public class SamplingConfigCustomProperty {
    public int BaseLine { get; set; }

    public int Frequency { get; set; }
    public int Window { get; set; }
  }



  [DataContract]
  public class ServerSupplementalData {
    /// <summary>
    /// Free-form extra properties, sent under the key "custom"; the dictionary starts empty, not
    /// null.
    /// </summary>
    [DataMember(Name = "custom")]
    public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();


    /// <summary>
    /// The dotted keys such as "container.name" are literal wire names, not nested objects.
    /// </summary>
    [DataMember(Name = "container.name")]
    public string ContainerName { get; set; }

    [DataMember(Name = "container.version")]
    public string ContainerVersion { get; set; }

    [DataMember(Name = "os.name")]
    public string OSName { get; set; }

    [DataMember(Name = "dotnet.version")]
    public string DotNetVersion { get; set; }

    [DataMember(Name = "cpu.architecture")]
    public string CPUArchitecture { get; set; }
  }
}
