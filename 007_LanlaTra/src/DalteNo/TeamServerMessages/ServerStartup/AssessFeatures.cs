/*
 * Assessment feature settings, serialized under short JSON names. Two instances are equal when
 * their enabled flags match and their stack trace modes match. Their sanitizer and validator lists
 * must also match, as judged by CollectionUtil.IsSameList, and their sampling settings must be
 * equal. Sanitizer and Validator compare only by Api, so two lists whose entries differ only in
 * their rules still count as the same.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.ServerStartup
{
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

        /// <summary>
        /// The checks run in order from cheapest to costliest, and the method returns false at the
        /// first difference.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Types must match exactly, so an instance of a subclass is never equal to a base
            // instance.
            if (GetType() != obj.GetType()) return false;
            var that = (AssessFeatures) obj;

            // compare simple elements
            if (Enabled != that.Enabled) return false;
            if (Stacktraces != that.Stacktraces) return false;

            // compare sanitizers ignoring order
            if (false == CollectionUtil.IsSameList(this.Sanitizers, that.Sanitizers)) return false;
            // compare validators ignoring order
            if (false == CollectionUtil.IsSameList(this.Validators, that.Validators)) return false;
            
            // The static object.Equals returns true when both values are null, and false when only
            // one is. Otherwise it defers to SamplingSettings' own Equals.
            return Equals(Sampling, that.Sampling);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
