/*
 * Groups the protect, assessment, exclusion and data masking sections of the application settings
 * sent by TeamServer, each read from its own JSON key. Equality is decided section by section, and
 * each pair is handed to that section type's own Equals.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Top level object to handle application settings sent by TeamServer
    /// </summary>
    [DataContract]
    public class AppCreationSettings
    {
        /// <summary>
        /// The JSON key is defend, even though the property is named Protect.
        /// </summary>
        [DataMember(Name = "defend")]
        public AppProtectSettings Protect { get; set; }

        [DataMember(Name = "assessment")]
        public AppAssessSettings Assess { get; set; }

        [DataMember(Name = "exceptions")]
        public AppExclusionSettings Exclusions { get; set; }

        [DataMember(Name = "sensitive_data_masking_policy")]
        public DataMaskingSettings DataMaskingSettings { get; set; }

        public override bool Equals(object obj)
        {
            if(obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            AppCreationSettings other = (AppCreationSettings)obj;

            // object.Equals treats two null sections as equal and a single null as unequal;
            // otherwise it calls the section's Equals, so Assess compares only the disabled rules.
            return object.Equals(Protect, other.Protect)
                && object.Equals(Exclusions, other.Exclusions)
                && object.Equals(Assess, other.Assess)
                && object.Equals(DataMaskingSettings, other.DataMaskingSettings);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
