/*
 * Data-contract models for feature settings: inventory flags, single-API sanitizer and validator
 * entries, sampling settings, and assess settings that nest sampling plus sanitizer and validator
 * lists. Each type overrides Equals to compare its values field by field. The types with
 * IdentifyChangedKeys append a dotted setting key to a caller-supplied list for each field that
 * differs between two instances, and AssessFeatures passes the same list on to its
 * SamplingSettings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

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
            // Equality needs the exact same runtime type, so a subclass instance never equals a
            // base-class instance; null or any other type gives false.
            if (obj != null && GetType() == obj.GetType())
            {
                // Shortcut for the same instance; == is reference equality here because the class
                // defines no operator.
                if (this == obj) return true;
                InventoryFeatures other = (InventoryFeatures)obj;
                return Libraries == other.Libraries
                    && Activity == other.Activity
                    && MonitorDb == other.MonitorDb
                    && MonitorLdap == other.MonitorLdap
                    && MonitorWebCalls == other.MonitorWebCalls;
            }

            return false;
        }
        
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Compares this instance with other flag by flag and appends one key per difference in a
        /// fixed order, keeping existing entries and not filtering duplicates; e.g. if only
        /// Activity and MonitorDb differ, the list gains inventory.enable then
        /// inventory.inspect_database. Both arguments must be non-null.
        /// </summary>
        public void IdentifyChangedKeys(InventoryFeatures other, List<string> changedKeys)
        {
            if (Libraries != other.Libraries)
                changedKeys.Add("inventory.analyze_libraries");
            if (Activity != other.Activity)
                changedKeys.Add("inventory.enable");
            if (MonitorDb != other.MonitorDb)
                changedKeys.Add("inventory.inspect_database");
            if (MonitorLdap != other.MonitorLdap)
                changedKeys.Add("inventory.inspect_ldap");
            if (MonitorWebCalls != other.MonitorWebCalls)
                changedKeys.Add("inventory.inspect_web_calls");
        }
    }

    /// <summary>
    /// Wraps one API string; two instances are equal when their Api strings are equal by ordinal
    /// comparison, including both null.
    /// </summary>
    [DataContract]
    public class Sanitizer
    {
        [DataMember(Name = "api")]
        public string Api { get; set; }
        public override bool Equals(object obj)
        {
            if (obj != null && GetType() == obj.GetType())
            {
                if (this == obj) return true;
                Sanitizer other = (Sanitizer)obj;
                return Api == other.Api;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Same shape and equality rule as Sanitizer: one API string compared ordinally.
    /// </summary>
    [DataContract]
    public class Validator
    {
        [DataMember(Name = "api")]
        public string Api { get; set; }
        public override bool Equals(object obj)
        {
            if (obj != null && GetType() == obj.GetType())
            {
                if (this == obj) return true;
                Validator other = (Validator)obj;
                return Api == other.Api;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Sampling parameters; Equals compares all five fields, the flag and the four integers.
    /// </summary>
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
            if (obj != null && GetType() == obj.GetType())
            {
                if (this == obj) return true;
                SamplingSettings other = (SamplingSettings)obj;
                return Enabled == other.Enabled
                    && Baseline == other.Baseline
                    && Window == other.Window
                    && Frequency == other.Frequency &&
                    ResponseFrequency == other.ResponseFrequency;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Appends an assess.sampling key for Enabled, Baseline, Window and Frequency, in that
        /// order, whenever that field differs from other; e.g. Baseline 5 against 10 adds
        /// assess.sampling.baseline.
        /// </summary>
        public void IdentifyChangedKeys(SamplingSettings other, List<string> changedKeys)
        {
            //enabled?
            if (Enabled != other.Enabled)
                changedKeys.Add("assess.sampling.enable");
            //baseline?
            if (Baseline != other.Baseline)
                changedKeys.Add("assess.sampling.baseline");
            //window?
            if (Window != other.Window)
                changedKeys.Add("assess.sampling.window_ms");
            //frequency?
            if (Frequency != other.Frequency)
                changedKeys.Add("assess.sampling.request_frequency");
        }
    }

    [DataContract]
    public class AssessFeatures
    {

        /// <summary>
        /// Starts Sampling and both lists as non-null values so Equals and IdentifyChangedKeys can
        /// reach into Sampling on a new instance; an object initializer may still replace them.
        /// </summary>
        public AssessFeatures()
        {
            Sampling = new SamplingSettings();
            Validators = new List<Validator>();
            Sanitizers = new List<Sanitizer>();
        }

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
            if (obj != null && GetType() == obj.GetType())
            {
                if (this == obj) return true;
                AssessFeatures other = (AssessFeatures)obj;
                // Nested lists go through CollectionUtil.IsSameList and sampling through
                // SamplingSettings.Equals, so distinct nested objects with equal contents still
                // match.
                return Enabled == other.Enabled
                    && Stacktraces == other.Stacktraces
                    && DalteNo.Utilities.CollectionUtil.IsSameList(Sanitizers, other.Sanitizers)
                    && DalteNo.Utilities.CollectionUtil.IsSameList(Validators, other.Validators)
                    && Sampling.Equals(other.Sampling);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Adds assess.enable and assess.stacktraces when those differ, then hands the same list to
        /// the sampling comparison, so every assess key ends up in one list in that order.
        /// </summary>
        public void IdentifyChangedKeys(AssessFeatures other, List<string> changedKeys)
        {
            //enabled?
            if (Enabled != other.Enabled)
                changedKeys.Add("assess.enable");
            //stacktraces?
            if (Stacktraces != other.Stacktraces)
                changedKeys.Add("assess.stacktraces");

            Sampling.IdentifyChangedKeys(other.Sampling, changedKeys);
        }
    }
}
