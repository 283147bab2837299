/*
 * Defines the data-contract messages exchanged with the team server, with wire names taken from
 * each DataMember attribute that often differ from the property names. The feature configuration
 * nests as Features holding inventory, assessment and protect sections, and the assessment section
 * holds sampling settings. Inventory, assessment, sampling and Features itself compare by field
 * value in Equals. IdentifyChangedKeys walks the same tree, comparing this instance with another
 * and appending a dotted setting key to a caller-owned list for each differing field. Keys arrive
 * section by section in a fixed order, and nothing is cleared or deduplicated, so repeated calls
 * on one list add repeats.
 */
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Being a record, it gets compiler-supplied value equality over all five properties, and the
    /// init accessors fix them after construction.
    /// </summary>
    [DataContract]
    public record ApplicationInventoryComponent
    {
        [DataMember(Name = "url")] public string Url { get; init; }

        [DataMember(Name = "type")] public string Type { get; init; }

        [DataMember(Name = "remoteHost")] public string RemoteHost { get; init; }

        [DataMember(Name = "remotePort")] public string RemotePort { get; init; }

        [DataMember(Name = "vendor")] public string Vendor { get; init; }

        public ApplicationInventoryComponent(string url, string type, string remoteHost, string remotePort, string vendor)
        {
            Url = url;
            Type = type;
            RemoteHost = remoteHost;
            RemotePort = remotePort;
            Vendor = vendor;
        }

        /// <summary>
        /// Leaves every property null; callers can still fill them through an object initializer
        /// because the setters are init-only.
        /// </summary>
        public ApplicationInventoryComponent()
        {
        }
    }

    [DataContract]
    public class PossibleSecurityControlReportDTM
    {
        /// <summary>
        /// A public field rather than a property; DataContractSerializer still writes it under
        /// possible_controls because it carries DataMember.
        /// </summary>
        [DataMember(Name = "possible_controls")]
        public List<PossibleSecurityControlDTM> Controls;
    }

    [DataContract]
    public class PossibleSecurityControlDTM
    {
        [DataMember(Name = "api")] public string Signature { get; set; }

        [DataMember(Name = "type")] public PotentialSecurityControlType ControlType { get; set; }

        [DataMember(Name = "traits")] public int Traits { get; set; }

        /// <summary>
        /// The class is a DataContract, so Json.NET works opt-in: IgnoreDataMember keeps
        /// DataContractSerializer from writing this value, while JsonProperty still makes Json.NET
        /// emit it under its C# name ParameterIndex.
        /// </summary>
        [JsonProperty, IgnoreDataMember] public int ParameterIndex { get; set; }
    }

    [DataContract]
    public class ServerActivityDTM
    {
        /// <summary>
        /// The wire name defend carries the protect activity, matching the naming Features uses for
        /// its Protect section.
        /// </summary>
        [DataMember(Name = "defend")] public ServerProtectActivityDTM Protect { get; set; }

        [DataMember(Name = "lastUpdate")] public long MillisecondsSinceLastUpdate { get; set; }
    }

    [DataContract]
    public class ServerProtectActivityDTM
    {
        [DataMember(Name = "logEnhancers")] public Dictionary<long, int> LogEnhancers { get; set; }
    }

    [DataContract]
    public class AgentStartupRequest
    {
        [DataMember(Name = "version")] public string Version { get; set; }

        /// <summary>
        /// Nullable, so a startup request can leave the environment unset.
        /// </summary>
        [DataMember(Name = "environment")] public ServerEnvironment? Environment { get; set; }

        [DataMember(Name = "tags")] public string Tags { get; set; }
    }


    [DataContract]
    public class InventoryFeatures
    {
        [DataMember(Name = "analyzeLibraries")]
        public bool Libraries { get; set; }

        [DataMember(Name = "reportActivity")]
        public bool Activity { get; set; }

        [DataMember(Name = "monitorDatabase")]
        public bool MonitorDb { get; set; }

        [DataMember(Name = "monitorLdap")]
        public bool MonitorLdap { get; set; }

        [DataMember(Name = "monitorWebCalls")]
        public bool MonitorWebCalls { get; set; }

        /// <summary>
        /// An exact runtime type match is required, so a subclass instance never equals an
        /// InventoryFeatures; after that, all five flags must match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || (GetType() != obj.GetType()))
            {
                return false;
            }

            // With object operands this is a reference check, a shortcut before the field
            // comparison.
            if (obj == this)
            {
                return true;
            }

            InventoryFeatures other = (InventoryFeatures)obj;
            return (Libraries == other.Libraries &&
                    Activity == other.Activity &&
                    MonitorDb == other.MonitorDb &&
                    MonitorLdap == other.MonitorLdap &&
                    MonitorWebCalls == other.MonitorWebCalls);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Appends one key for each flag checked below whose value differs from other. For example,
        /// if only MonitorDb changes from false to true, it adds inventory.inspect_database. Both
        /// other and changedKeys must be non-null, and the list is only appended to.
        /// </summary>
        public void IdentifyChangedKeys(InventoryFeatures other, List<string> changedKeys)
        {
            // Activity, wired as reportActivity, is reported under the inventory.enable key.
            if (Activity != other.Activity)
            {
                changedKeys.Add("inventory.enable");
            }

            if (MonitorDb != other.MonitorDb)
            {
                changedKeys.Add("inventory.inspect_database");
            }
            
            if (MonitorLdap != other.MonitorLdap)
            {
                changedKeys.Add("inventory.inspect_ldap");
            }

            if (MonitorWebCalls != other.MonitorWebCalls)
            {
                changedKeys.Add("inventory.inspect_web_calls");
            }
        }
    }
    
    [DataContract]
    public class Sanitizer
    {
        [DataMember(Name = "api")]
        public string Api { get; set; }
        
        [DataMember(Name = "rules")]
        public List<string> Rules { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || (GetType() != obj.GetType()))
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            Sanitizer other = (Sanitizer)obj;
            // Identity is Api alone: two sanitizers with the same Api but different Rules compare
            // equal.
            return Api == other.Api;
        }

        /// <summary>
        /// Hashes only Api, matching Equals, so equal sanitizers share a hash; a null Api hashes to
        /// 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Api == null ? 0 : Api.GetHashCode();
        }

        /// <summary>
        /// A typed overload applying the same Api-only rule; because it is protected, only this
        /// class and subclasses can call it.
        /// </summary>
        protected bool Equals(Sanitizer other)
        {
            return Api == other.Api;
        }
    }
    
    [DataContract]
    public class Validator
    {
        [DataMember(Name = "api")]
        public string Api { get; set; }

        [DataMember(Name = "rules")]
        public List<string> Rules { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || (GetType() != obj.GetType()))
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            Validator other = (Validator)obj;
            // As in Sanitizer, equality rests on Api only, and Rules are ignored.
            return Api == other.Api;
        }

        public override int GetHashCode()
        {
            // The Api-only hash keeps equal validators in the same bucket; a null Api gives 0.
            return Api == null ? 0 : Api.GetHashCode();
        }

        protected bool Equals(Validator other)
        {
            return Api == other.Api;
        }
    }

    [DataContract]
    public class SamplingSettings
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "baseline")] 
        public int Baseline { get; set; }

        [DataMember(Name = "window")] 
        public int Window { get; set; }

        [DataMember(Name = "frequency")] 
        public int Frequency { get; set; }
        
        [DataMember(Name = "responseFrequency")]
        public int ResponseFrequency { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || (GetType() != obj.GetType()))
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            SamplingSettings other = (SamplingSettings)obj;
            // All five fields, ResponseFrequency included, must match for equality.
            return (Enabled == other.Enabled &&
                    Baseline == other.Baseline &&
                    Window == other.Window &&
                    Frequency == other.Frequency &&
                    ResponseFrequency == other.ResponseFrequency);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Keys use the assess.sampling prefix, and Frequency is reported as request_frequency. For
        /// example, a baseline moving from 5 to 10 with every other field unchanged adds only
        /// assess.sampling.baseline.
        /// </summary>
        public void IdentifyChangedKeys(SamplingSettings other, List<string> changedKeys)
        {
            if (Enabled != other.Enabled)
            {
                changedKeys.Add("assess.sampling.enable");
            }

            if (Baseline != other.Baseline)
            {
                changedKeys.Add("assess.sampling.baseline");
            }

            if (Window != other.Window)
            {
                changedKeys.Add("assess.sampling.window_ms");
            }
            
            if (Frequency != other.Frequency)
            {
                changedKeys.Add("assess.sampling.request_frequency");
            }
        }
    }

    [DataContract]
    public class AssessFeatures
    {
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "stacktraces")]
        public SaveStacktraces Stacktraces { get; set; }

        [DataMember(Name = "sanitizers")]
        public List<Sanitizer> Sanitizers { get; set; }

        [DataMember(Name = "validators")]
        public List<Validator> Validators { get; set; }

        [DataMember(Name = "sampling")]
        public SamplingSettings Sampling { get; set; }
        
        public override bool Equals(object obj)
        {
            if (obj == null || (GetType() != obj.GetType()))
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AssessFeatures other = (AssessFeatures)obj;
            // The lists go through CollectionUtil.IsSameList, while Sampling uses object.Equals,
            // so two null Sampling values count as equal; otherwise SamplingSettings.Equals
            // decides.
            return (Enabled == other.Enabled && 
                    Stacktraces == other.Stacktraces &&
                    CollectionUtil.IsSameList(Sanitizers, other.Sanitizers) &&
                    CollectionUtil.IsSameList(Validators, other.Validators) &&
                    object.Equals(Sampling, other.Sampling));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        
        /// <summary>
        /// Reports enable and stacktraces changes, then hands the same list to Sampling, so the
        /// sampling keys follow the assess ones. Sampling must be non-null on both instances
        /// because it is dereferenced.
        /// </summary>
        public void IdentifyChangedKeys(AssessFeatures other, List<string> changedKeys)
        {
            if (Enabled != other.Enabled)
            {
                changedKeys.Add("assess.enable");
            }

            if (Stacktraces != other.Stacktraces)
            {
                changedKeys.Add("assess.stacktraces");
            }

            Sampling.IdentifyChangedKeys(other.Sampling, changedKeys);
        }
    }

    [DataContract]
    public class Features
    {
        [DataMember(Name = "logLevel")]
        public LogLevel LogLevel { get; set; }

        [DataMember(Name = "inventory")]
        public InventoryFeatures Inventory { get; set; }
        
        /// <summary>
        /// Wire names differ from property names here: assessment feeds Assess and defend feeds
        /// Protect.
        /// </summary>
        [DataMember(Name = "assessment")]
        public AssessFeatures Assess { get; set; }
        
        [DataMember(Name = "defend")]
        public ProtectFeatures Protect { get;  set;} 
        
        public override bool Equals(object obj)
        {
            if (obj == null || (GetType() != obj.GetType()))
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            Features other = (Features)obj;
            // Sections go through object.Equals, so two null values match and each section's own
            // Equals is used otherwise.
            return (LogLevel == other.LogLevel && 
                    object.Equals(Inventory, other.Inventory) && 
                    object.Equals(Assess, other.Assess) && 
                    object.Equals(Protect, other.Protect));
        }
        
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        
        /// <summary>
        /// Appends the log level key first, then delegates to Inventory, Assess and Protect in that
        /// order, each adding to the same list. featureConfig, its Inventory and Assess, and all
        /// three sections on this instance must be non-null. For example, a log level change plus
        /// assess.enable flipping yields agent.logger.level followed by assess.enable.
        /// </summary>
        public void IdentifyChangedKeys(Features featureConfig, List<string> changedKeys)
        {
            if (LogLevel != featureConfig.LogLevel)
            {
                changedKeys.Add("agent.logger.level");
            }
            
            Inventory.IdentifyChangedKeys(featureConfig.Inventory, changedKeys);
            
            Assess.IdentifyChangedKeys(featureConfig.Assess, changedKeys);
            
            Protect.IdentifyChangedKeys(featureConfig.Protect, changedKeys);
        }
    }
}
