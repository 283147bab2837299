/*
 * Describes the application-update message as plain data classes. ApplicationUpdateDTM groups
 * components, libraries, platform and technology lists with a coverage count and a timestamp. Its
 * DataMember names set the lowercase keys each property is written under. ArchitectureComponentDTM
 * and PlatformDTM fill its fields. The assembly and module classes carry no contract attributes,
 * so their keys follow the property names as written.
 */
namespace DalteNo.TeamServerMessages.AppUpdate
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class ApplicationUpdateDTM
    {
        /// <summary>
        /// None of the lists here has an initializer, so each stays null until set, unlike the
        /// array defaults in AssemblyUpdateAssembly.
        /// </summary>
        [DataMember(Name = "components")]
        public List<ArchitectureComponentDTM> Components { get; set; }

        [DataMember(Name = "coverage")]
        public ulong Coverage { get; set; }

        [DataMember(Name = "libraries")]
        public List<LibraryDTM> Libraries { get; set; }

        [DataMember(Name = "platform")]
        public PlatformDTM Platform { get; set; }

        [DataMember(Name = "technologies")]
        public List<string> Technologies { get; set; }

        [DataMember(Name = "timestamp")]
        public long Timestamp { get; set; }
    }

    [DataContract]
    public class ArchitectureComponentDTM
    {
        [DataMember(Name = "remoteHost")]
        public string RemoteHost { get; set; }

        /// <summary>
        /// The port is held as text, so it passes through without any numeric check.
        /// </summary>
        [DataMember(Name = "remotePort")]
        public string RemotePort { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "vendor")]
        public string Vendor { get; set; }
    }

    public class AssemblyUpdateAssembly
    {
        /// <summary>
        /// Id of the assembly
        /// </summary>
        public ulong Id { get; set; }

        /// <summary>
        ///     Assembly name
        /// </summary>
        public string Name { get; set; }

        public string AppDomainName { get; set; }

        /// <summary>
        ///     Version of the assembly
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        ///     Total number of classes in the assembly
        /// </summary>
        public int TotalClasses { get; set; }

        /// <summary>
        /// This defaults to an empty array rather than null, so callers can loop over Modules when
        /// none were assigned.
        /// </summary>
        public AssemblyUpdateAssemblyModule[] Modules { get; set; } = Array.Empty<AssemblyUpdateAssemblyModule>();
        
        /// <summary>
        /// Like Modules, this starts as an empty array so that reading it never meets null.
        /// </summary>
        public string[] UsedClasses { get; set; } = Array.Empty<string>();
    }

    public class AssemblyUpdateAssemblyModule
    {
        /// <summary>
        ///     Id of the Module
        /// </summary>
        public ulong Id { get; set; }

        /// <summary>
        ///     Path to this module
        /// </summary>
        public string Path { get; set; }
    }

    [DataContract]
    public class PlatformDTM
    {
        [DataMember(Name = "build")]
        public string Build { get; set; }

        [DataMember(Name = "major")]
        public string Major { get; set; }

        [DataMember(Name = "minor")]
        public string Minor { get; set; }

        [DataMember(Name = "servicePack")]
        public string ServicePack { get; set; }

        [DataMember(Name = "updates")]
        public List<string> Updates { get; set; }
    }
}
