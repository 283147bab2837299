/*
 * Groups protection, assessment, exclusion and data-masking settings into one object. protobuf-net
 * reads and writes it by the numbered ProtoMember tags, and DataContract serialization by the
 * DataMember names. Equals compares the four sections pair by pair through each section type's own
 * Equals override.
 */
using System.Runtime.Serialization;
using ProtoBuf;


namespace DalteNo.TeamServerMessages
{
    [ProtoContract]
    [DataContract]
    public class AppCreationSettings
    {
        private AppProtectSettings protect;
        private AppAssessSettings assess;
        private AppExclusionSettings exclusions;
        private DataMaskingSettings dataMaskingSettings;

        // Returns default protection rules that are in effect by default
        [ProtoMember(1)]
        [DataMember(Name = "defend")]
        public AppProtectSettings Protect
        {
            get { return protect; }
            set { protect = value; }
        }

        // Returns default controls that are in effect by default
        [ProtoMember(2)]
        [DataMember(Name = "assessment")]
        public AppAssessSettings Assess
        {
            get { return assess; }
            set { assess = value; }
        }

        // Returns exclusions, includes input, url, and code exclusions
        [ProtoMember(3)]
        [DataMember(Name = "exceptions")]
        public AppExclusionSettings Exclusions
        {
            get { return exclusions; }
            set { exclusions = value; }
        }
        
        /// <summary>
        /// The wire key sensitive_data_masking_policy differs from the property name. Renaming that
        /// DataMember or reusing tag 4 would stop existing payloads from mapping onto this
        /// property.
        /// </summary>
        [ProtoMember(4)]
        [DataMember(Name = "sensitive_data_masking_policy")]
        public DataMaskingSettings DataMaskingSettings
        {
            get => dataMaskingSettings;
            set => dataMaskingSettings = value;
        }

        public override bool Equals(object obj)
        {
            // The reference check runs before the type check here, so comparing an instance with
            // itself returns true at once.
            if (this == obj)
            {
                return true;
            }

            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            AppCreationSettings item = (AppCreationSettings) obj;

            // Static object.Equals returns true when both sides are null and false when only one
            // is. Otherwise it calls the left value's Equals override, so a section missing on
            // both sides still counts as equal. Assess equality rests only on its disabled rules.
            return
               object.Equals(Protect, item.Protect) &&
               object.Equals(Exclusions, item.Exclusions) &&
               object.Equals(Assess, item.Assess) &&
               object.Equals(DataMaskingSettings, item.DataMaskingSettings);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
