using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;
using DalteNo.DTM;
using Newtonsoft.Json;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{

    #region ProtectionRules

    [ProtoContract]
    [DataContract]
    public class ProtectionRule
    {
        /// <summary>
        /// Gets or sets a string the server uses to identify the protection rule.
        /// </summary>
        [ProtoMember(1)]
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary> 
        /// Gets or sets the protection rule's name.
        /// </summary>
        [ProtoMember(2)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the Mode to operate in.
        /// </summary>
        [ProtoMember(3, IsRequired = true)]
        [DataMember(Name = "mode")]
        public ProtectionMode Mode { get; set; }

        /// <summary>
        /// Gets or sets a flag that signals a protection rule should have input validation done at entry.
        /// </summary>
        [ProtoMember(4)]
        [DataMember(Name = "blockAtEntry")]
        public bool BlockAtEntry { get; set; }

        /// <summary>
        /// Determines whether the specified object is equal to this one.
        /// </summary>
        /// <param name="obj">The object to compare this instance to.</param>
        /// <returns>A value indicating whether this object and the specified object are equal.</returns>
        public override bool Equals(Object obj)
        {
            // The exact runtime type must match, so a subclass instance never equals a
            // ProtectionRule with the same fields.
            if (null == obj || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = (ProtectionRule)obj;
            return Name == other.Name && Mode == other.Mode && Id == other.Id && BlockAtEntry == other.BlockAtEntry;
        }

        /// <summary>
        /// Returns a hashcode for the object.
        /// </summary>
        /// <returns>An integer built from the object's properties.</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = Id != null ? Id.GetHashCode() : 0;
                hash = (hash * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                hash = (hash * 397) ^ Mode.GetHashCode();
                hash = (hash * 397) ^ BlockAtEntry.GetHashCode();
                return hash;
            }
        }
    }

    /// <summary>
    /// A subclass encompasing all possible attributes of an exclusion further down that inheritance tree.
    /// </summary>
    [ProtoContract]
    [DataContract]
    [ProtoInclude(12, typeof(InputExclusion))]
    public class UrlExclusion : RuleExclusion
    {
        /// <summary>
        /// Gets or sets the Urls the protection will be excluded from.
        /// </summary>
        [ProtoMember(5)]
        [DataMember(Name = "urls")]
        public List<string> Urls { get; set; }

        /// <summary>
        /// Gets or sets the match strategy.
        /// </summary>
        [ProtoMember(6, IsRequired = true)]
        [DataMember(Name = "matchStrategy")]
        public UrlMatchingStrategy MatchStrategy { get; set; }

        public override bool Equals(Object obj)
        {
            // The exact type check means a UrlExclusion never equals an InputExclusion, even when
            // all shared fields match.
            if (null == obj || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = (UrlExclusion)obj;
            // base.Equals repeats the type check, which passes because obj has the same runtime
            // type, and then compares the shared RuleExclusion fields.
            return base.Equals(obj) && CollectionUtil.IsSameList(this.Urls, other.Urls) && MatchStrategy == other.MatchStrategy;
        }

        /// <summary>
        /// Returns a hashcode for the object.
        /// </summary>
        /// <returns>An integer built from the object's properties.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [ProtoContract]
    [DataContract]
    public class InputExclusion : UrlExclusion
    {
        [ProtoMember(7)]
        [DataMember(Name = "inputName")]
        public string InputName { get; set; }
        [ProtoMember(8)]
        [DataMember(Name = "inputType")]
        public ExclusionInputType InputType { get; set; }

        public override bool Equals(Object obj)
        {
            if (null == obj || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = (InputExclusion)obj;
            // The chain compares the RuleExclusion fields first, then the UrlExclusion fields,
            // then these, so every level must agree.
            return base.Equals(obj) && InputName == other.InputName && InputType == other.InputType;
        }

        /// <summary>
        /// Returns a hashcode for the object.
        /// </summary>
        /// <returns>An integer built from the object's properties.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [ProtoContract]
    [DataContract]
    public class CodeExclusion : RuleExclusion
    {
        /// <summary>
        /// Field number 5 is also used by UrlExclusion for Urls; this causes no clash because each
        /// sits in its own subtype message.
        /// </summary>
        [ProtoMember(5)]
        [DataMember(Name = "blacklist")]
        public IList<string> Blacklist { get; set; }

        public override bool Equals(Object obj)
        {
            if (null == obj || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = (CodeExclusion)obj;
            // The list comparison is delegated to CollectionUtil.IsSameList, which also decides
            // how null and empty lists compare.
            return base.Equals(obj) && CollectionUtil.IsSameList(Blacklist, other.Blacklist);
        }

        /// <summary>
        /// Returns a hashcode for the object.
        /// </summary>
        /// <returns>An integer built from the object's properties.</returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Binary subtype tags 10 and 11 here and 12 on UrlExclusion share one number space with the
    /// field numbers 1 to 8 used across this hierarchy. Changing or reusing any of them makes
    /// existing binary payloads decode as the wrong type.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(10, typeof(UrlExclusion))]
    [ProtoInclude(11, typeof(CodeExclusion))]
    [DataContract]
    public class RuleExclusion
    {
        [ProtoMember(1)]
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [ProtoMember(2)]
        [DataMember(Name = "modes")]
        public IList<string> Modes { get; set; }
        [ProtoMember(3)]
        [DataMember(Name = "rules")]
        public IList<string> Rules { get; set; }
        [ProtoMember(4)]
        [DataMember(Name = "assessmentRules")]
        public IList<string> AssessmentRules { get; set; }

        public override bool Equals(Object obj)
        {
            if (null == obj || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = (RuleExclusion)obj;
            // Name and all three lists must match for two exclusions to count as equal and for no
            // change to be detected.
            return Name == other.Name && CollectionUtil.IsSameList(Modes, other.Modes) && CollectionUtil.IsSameList(Rules, other.Rules) && CollectionUtil.IsSameList(AssessmentRules, other.AssessmentRules);
        }

        /// <summary>
        /// Returns a hashcode for the object.
        /// </summary>
        /// <returns>An integer built from the object's properties.</returns>
        public override int GetHashCode()
        {
            return Name != null ? Name.GetHashCode() : 0;
        }
    }

    #endregion

    #region ProtectionActivity

    [DataContract]
    public class AppActivityRequestJson
    {
        /// <summary>
        /// Gets or sets the protection attacker events
        /// </summary>
        [DataMember(Name = "defend")]
        public ProtectActivity Protect { get; set; }

        /// <summary>
        /// Gets or sets inventory activity for the application.
        /// </summary>
        [DataMember(Name = "inventory")]
        public InventoryActivity Inventory { get; set; }

        /// <summary>
        /// Gets or sets the milliseconds since last activity request.
        /// </summary>
        [DataMember(Name = "lastUpdate")]
        public long MillisecondsSinceLastUpdate { get; set; }
    }

    [DataContract]
    public class ProtectActivity
    {
        [DataMember(Name = "attackers")]
        public List<AttackerActivity> Attackers { get; set; }

        [DataMember(Name = "sent")]
        public DateTime Sent { get; set; }
    }

    [DataContract]
    public class AttackerActivity
    {
        [DataMember(Name = "source")]
        public AttackerSource Source { get; set; }

        /// <summary>
        /// This dictionary is the form that is serialized; the concurrent dictionary below is never
        /// written by any of the three serializers.
        /// </summary>
        [DataMember(Name = "protectionRules")]
        public SerializableDictionary<string, ProtectionRuleActivity> ActivityByRuleDictionary { get; set; }

        /// <summary>
        /// XmlIgnore and JsonIgnore keep this out of XML and JSON, and the missing DataMember keeps
        /// the data contract serializer from writing it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [JsonIgnore]
        public ConcurrentDictionary<string, ProtectionRuleActivity> ActivityByRule { get; set; }
    }

    [DataContract]
    public class AttackerSource
    {
        /// <summary>
        /// Gets or sets the attacker IP address
        /// </summary>
        [DataMember(Name = "ip")]
        public string IP { get; set; }

        /// <summary>
        /// Gets or sets the X-Forwarded-For HTTP header value.
        /// </summary>
        [DataMember(Name = "xForwardedFor")]
        public string XForwardedFor { get; set; }

        /// <summary>
        /// other must be non-null; the public Equals only calls this after its null and type
        /// checks.
        /// </summary>
        protected bool Equals(AttackerSource other)
        {
            return string.Equals(IP, other.IP) && string.Equals(XForwardedFor, other.XForwardedFor);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type match keeps Equals symmetric between this class and any subclass.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((AttackerSource)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply wrap on overflow instead of throwing. A null part
                // adds 0, so with XForwardedFor null the result is IP's hash times 397.
                return ((IP != null ? IP.GetHashCode() : 0) * 397) ^ (XForwardedFor != null ? XForwardedFor.GetHashCode() : 0);
            }
        }
    }

    [DataContract]
    public class VirtualPatchActivity
    {
        [DataMember(Name = "blocked")]
        public int NumBlocked { get; set; }

        [DataMember(Name = "samples")]
        public List<ProtectRuleSampleDTM> Samples { get; set; }
    }

    [DataContract]
    public class ProtectionRuleActivity
    {
        [DataMember(Name = "ineffective")]
        public RuleEventsDTM Ineffective { get; set; }
        [DataMember(Name = "blocked")]
        public RuleEventsDTM Blocked { get; set; }
        [DataMember(Name = "exploited")]
        public RuleEventsDTM Exploited { get; set; }
        [DataMember(Name = "suspicious")]
        public RuleEventsDTM Suspicious { get; set; }
        [DataMember(Name = "blockedAtPerimeter")]
        public RuleEventsDTM BlockedAtPerimeter { get; set; }
        [DataMember(Name = "startTime")]
        public DateTime StartTime { get; set; }
    }

    #endregion
}
