/*
 * Holds the assess settings received as a data contract and finds which settings differ between
 * two copies. Each class compares all of its serialized members in Equals, and IdentifyChangedKeys
 * turns differences into dotted key names. AssessFeatures.IdentifyChangedKeys checks its own flags
 * first, then passes the same list to SamplingSettings.IdentifyChangedKeys, so one list collects
 * keys from both levels. The AssessFeatures constructor fills Sampling and both lists, so a
 * freshly built object can be compared right away.
 */
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Sampling settings, serialized under the "sampling" key of AssessFeatures; Equals compares
    /// all five members by value.
    /// </summary>
    [DataContract()]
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
            // Comparing exact runtime types means null or an object of any other type, including a
            // subclass, returns false before the cast below.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            // The cast cannot fail here because the type check above already matched.
            SamplingSettings other = (SamplingSettings)obj;

            return Enabled == other.Enabled
                && Baseline == other.Baseline
                && Window == other.Window
                && Frequency == other.Frequency
                && ResponseFrequency == other.ResponseFrequency;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Compares these features to another version to see what keys have been change, adding each change to changedKeys
        /// </summary>
        /// <param name="other"></param>
        /// <param name="changedKeys"></param>
        public void IdentifyChangedKeys(SamplingSettings other, List<string> changedKeys)
        {
            // Four settings are checked, each mapped to its own dotted key and appended in this
            // fixed order. The list is neither cleared nor de-duplicated, and other must be
            // non-null. Example: Enabled true vs false and Window 100 vs 200 append
            // "assess.sampling.enable" and then "assess.sampling.window_ms".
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

    [DataContract()]
    public class AssessFeatures
    {
        /// <summary>
        /// Sampling and both lists start as new instances so Equals and IdentifyChangedKeys can
        /// dereference them without null checks; Stacktraces keeps its default value.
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
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AssessFeatures other = (AssessFeatures)obj;

            // Both lists are compared through CollectionUtil.IsSameList. Sampling is compared by
            // value and must be non-null on this instance, because Equals is called on it.
            return Enabled == other.Enabled
                && Stacktraces == other.Stacktraces
                && CollectionUtil.IsSameList(Sanitizers, other.Sanitizers)
                && CollectionUtil.IsSameList(Validators, other.Validators)
                && Sampling.Equals(other.Sampling);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Compares these features to another version to see what keys have been change, adding each change to changedKeys
        /// </summary>
        /// <param name="other"></param>
        /// <param name="changedKeys"></param>
        public void IdentifyChangedKeys(AssessFeatures other, List<string> changedKeys)
        {
            // Only Enabled and Stacktraces are checked at this level before delegating to
            // Sampling. Example: if Enabled differs and Sampling.Baseline differs, the list gains
            // "assess.enable" and then "assess.sampling.baseline".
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
}
