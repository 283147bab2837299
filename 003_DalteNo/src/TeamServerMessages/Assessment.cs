namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DalteNo.Utilities;

    [DataContract]
    public class Assessment
    {
        /// <summary>
        /// The collections and Sampling are created up front so Equals and IdentifyChangedKeys can
        /// use Sampling without a null check. This only holds for instances built with new, because
        /// DataContractSerializer does not run constructors.
        /// </summary>
        public Assessment()
        {
            this.Sampling = new SamplingSettings();

            this.Validators = new List<Validator>();
            this.Sanitizers = new List<Sanitizer>();
        }

        /// <summary>
        /// Gets or sets a value indicating whether getting traces and
        /// assessing them for potential issues is 'on' or 'off'.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "stacktraces")]
        public SaveStacktraces Stacktraces { get; set; }

        /// <summary>
        /// Gets or sets the list of sanitizer definitions used to classify
        /// characters found in source and sink strings as safe or unsafe.
        /// </summary>
        [DataMember(Name = "sanitizers")]
        public List<Sanitizer> Sanitizers { get; set; }

        /// <summary>
        /// Gets or sets the list of validator definitions used to classify
        /// characters found in a source string as safe or unsafe.
        /// </summary>
        [DataMember(Name = "validators")]
        public List<Validator> Validators { get; set; }

        [DataMember(Name = "sampling")]
        public SamplingSettings Sampling { get; set; }

        /// <summary>
        /// Sampling must be non-null on this instance, or the final comparison throws. Lists go
        /// through CollectionUtil.IsSameList.
        /// </summary>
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

            var other = (Assessment)obj;

            return
                this.Enabled == other.Enabled
                && this.Stacktraces == other.Stacktraces
                && CollectionUtil.IsSameList(this.Sanitizers, other.Sanitizers)
                && CollectionUtil.IsSameList(this.Validators, other.Validators)
                && this.Sampling.Equals(other.Sampling);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Sanitizer and validator changes are never reported here; only enable, stacktraces and
        /// the keys from sampling are. Neither other nor other.Sampling may be null.
        /// </summary>
        public void IdentifyChangedKeys(Assessment other, List<string> changedKeys)
        {
            if (this.Enabled != other.Enabled)
            {
                changedKeys.Add("assess.enable");
            }

            if (this.Stacktraces != other.Stacktraces)
            {
                changedKeys.Add("assess.stacktraces");
            }

            // Sampling adds its own keys to the same list.
            this.Sampling.IdentifyChangedKeys(other.Sampling, changedKeys);
        }
    }
}
