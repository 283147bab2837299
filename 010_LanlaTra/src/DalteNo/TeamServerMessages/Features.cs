/*
 * Data contracts for the agent's feature settings: a log level plus inventory, assess and defend
 * sections under Features, with assess holding sanitizer, validator and sampling settings. Each
 * section overrides Equals to compare by content, and Features compares its sections with
 * object.Equals, so two separately built configurations can be tested for equality.
 * IdentifyChangedKeys starts at Features and passes down into each section, every level adding a
 * dotted setting key to the same caller-owned list for each value that differs. Both Features
 * objects must have non-null Inventory, Assess and Protect sections, and Assess needs a non-null
 * Sampling, before keys are collected.
 */
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using Newtonsoft.Json;

namespace DalteNo.TeamServerMessages
{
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

        public override bool Equals(object obj)
        {
            // The null and same-reference checks run before the type check, and the exact GetType
            // comparison means an instance of a subclass is never equal to this one.
            if (obj == (object) null)
                return false;
            if ((object) this == obj)
                return true;
            if (this.GetType() != obj.GetType())
                return false;
            InventoryFeatures inventoryFeatures = (InventoryFeatures) obj;
            // All five flags are compared, so a difference in any one of them, Libraries included,
            // makes the objects unequal.
            return this.Libraries == inventoryFeatures.Libraries && this.Activity == inventoryFeatures.Activity && this.MonitorDb == inventoryFeatures.MonitorDb && this.MonitorLdap == inventoryFeatures.MonitorLdap &&
                   this.MonitorWebCalls == inventoryFeatures.MonitorWebCalls;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Appends to changedKeys and never clears it, so a repeated call adds the same keys again.
        /// other must not be null. Only Activity, MonitorDb, MonitorLdap and MonitorWebCalls have
        /// keys; e.g. an other that differs only in MonitorLdap adds just "inventory.inspect_ldap".
        /// </summary>
        public void IdentifyChangedKeys(InventoryFeatures other, List<string> changedKeys)
        {
            if (this.Activity != other.Activity)
                changedKeys.Add("inventory.enable");
            if (this.MonitorDb != other.MonitorDb)
                changedKeys.Add("inventory.inspect_database");
            if (this.MonitorLdap != other.MonitorLdap)
                changedKeys.Add("inventory.inspect_ldap");
            if (this.MonitorWebCalls != other.MonitorWebCalls)
                changedKeys.Add("inventory.inspect_web_calls");
        }
    }

    [DataContract]
    public class Sanitizer
    {
        [DataMember(Name = "api")]
        public string Api { get; set; }

        [DataMember(Name = "rules")]
        public List<string> Rules { get; set; }

        /// <summary>
        /// Equality depends only on Api; Rules is not compared, so two sanitizers with the same api
        /// and different rule lists are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == (object) null)
                return false;
            if (obj == (object) this)
                return true;
            if (this.GetType() != obj.GetType())
                return false;
            Sanitizer sanitizer = (Sanitizer) obj;
            return this.Api == sanitizer.Api;
        }

        /// <summary>
        /// Hashes Api alone, with 0 for a null Api, so it agrees with Equals: equal sanitizers
        /// share the same Api and therefore the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.Api == null)
                return 0;
            return this.Api.GetHashCode();
        }

        /// <summary>
        /// Typed overload that string.Equals makes true when both Api values are null or hold the
        /// same text; other must not be null.
        /// </summary>
        protected bool Equals(Sanitizer other)
        {
            return string.Equals(this.Api, other.Api);
        }
    }

    [DataContract]
    public class Validator
    {
        [DataMember(Name = "api")]
        public string Api { get; set; }

        [DataMember(Name = "rules")]
        public List<string> Rules { get; set; }

        /// <summary>
        /// Follows the same rules as Sanitizer: only Api is compared and hashed, and Rules is
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == (object) null)
                return false;
            if (obj == (object) this)
                return true;
            if (this.GetType() != obj.GetType())
                return false;
            Validator validator = (Validator) obj;
            return this.Api == validator.Api;
        }

        public override int GetHashCode()
        {
            if (this.Api == null)
                return 0;
            return this.Api.GetHashCode();
        }

        protected bool Equals(Validator other)
        {
            return string.Equals(this.Api, other.Api);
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
            if (obj == (object) null)
                return false;
            if ((object) this == obj)
                return true;
            if (this.GetType() != obj.GetType())
                return false;
            SamplingSettings samplingSettings = (SamplingSettings) obj;
            // Compares all five settings, ResponseFrequency included.
            return this.Enabled == samplingSettings.Enabled && this.Baseline == samplingSettings.Baseline && this.Window == samplingSettings.Window && this.Frequency == samplingSettings.Frequency &&
                   this.ResponseFrequency == samplingSettings.ResponseFrequency;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Keys are emitted for Enabled, Baseline, Window and Frequency only; e.g. a Baseline of 5
        /// against 10 adds "assess.sampling.baseline". other must not be null.
        /// </summary>
        public void IdentifyChangedKeys(SamplingSettings other, List<string> changedKeys)
        {
            if (this.Enabled != other.Enabled)
                changedKeys.Add("assess.sampling.enable");
            if (this.Baseline != other.Baseline)
                changedKeys.Add("assess.sampling.baseline");
            if (this.Window != other.Window)
                changedKeys.Add("assess.sampling.window_ms");
            if (this.Frequency != other.Frequency)
                changedKeys.Add("assess.sampling.request_frequency");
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
            if (obj == (object) null)
                return false;
            if ((object) this == obj)
                return true;
            if (this.GetType() != obj.GetType())
                return false;
            AssessFeatures assessFeatures = (AssessFeatures) obj;
            // Any difference in the flag, the stacktrace setting or either list ends the check
            // early, before Sampling is examined.
            if (this.Enabled != assessFeatures.Enabled || this.Stacktraces != assessFeatures.Stacktraces || !CollectionUtil.IsSameList<Sanitizer>(this.Sanitizers, assessFeatures.Sanitizers) || !CollectionUtil.IsSameList<Validator>(this.Validators, assessFeatures.Validators))
                return false;
            // object.Equals treats two null Sampling values as equal and a single null as unequal
            // before it calls SamplingSettings.Equals.
            return object.Equals((object) this.Sampling, (object) assessFeatures.Sampling);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Sanitizers and Validators add no keys. Sampling must be non-null on both sides: a null
        /// here throws on the call, and a null in other throws when SamplingSettings reads its
        /// fields.
        /// </summary>
        public void IdentifyChangedKeys(AssessFeatures other, List<string> changedKeys)
        {
            if (this.Enabled != other.Enabled)
                changedKeys.Add("assess.enable");
            if (this.Stacktraces != other.Stacktraces)
                changedKeys.Add("assess.stacktraces");
            this.Sampling.IdentifyChangedKeys(other.Sampling, changedKeys);
        }
    }

    [DataContract]
    public class Features
    {
        [DataMember(Name = "logLevel")]
        public LogLevel LogLevel { get; set; }

        [DataMember(Name = "inventory")]
        public InventoryFeatures Inventory { get; set; }

        [DataMember(Name = "assessment")]
        public AssessFeatures Assess { get; set; }

        [DataMember(Name = "defend")]
        public ProtectFeatures Protect { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == (object) null)
                return false;
            if ((object) this == obj)
                return true;
            if (this.GetType() != obj.GetType())
                return false;
            Features features = (Features) obj;
            // Sub-features go through object.Equals, so their Equals overrides decide and two
            // separately deserialized Features with identical content compare equal.
            if (object.Equals(this.Inventory, features.Inventory) && object.Equals(this.Assess, features.Assess) && this.LogLevel == features.LogLevel)
                return object.Equals(this.Protect, features.Protect);
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Keys are added in a fixed order: the log level first, then inventory, assess and defend.
        /// Each section's own IdentifyChangedKeys is called without a null check, so every section
        /// must be present on both objects.
        /// </summary>
        public void IdentifyChangedKeys(Features featureConfig, List<string> changedKeys)
        {
            if (this.LogLevel != featureConfig.LogLevel)
                changedKeys.Add("agent.logger.level");
            this.Inventory.IdentifyChangedKeys(featureConfig.Inventory, changedKeys);
            this.Assess.IdentifyChangedKeys(featureConfig.Assess, changedKeys);
            this.Protect.IdentifyChangedKeys(featureConfig.Protect, changedKeys);
        }
    }
}
