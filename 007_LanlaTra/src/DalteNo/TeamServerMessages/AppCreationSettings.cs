using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Represents global & virtual patch configuration for the app.
    /// </summary>
    [DataContract]
    public class AppCreationSettings
    {
        /// <summary>
        /// Represents preconfigured virtual patches provided by Telrario.
        /// </summary>
        [DataMember(Name = "defend")]
        public AppProtectSettings Protect { get; set; }

        /// <summary>
        /// The wire name "assessment" differs from the property name; the same holds for "defend"
        /// and "exceptions".
        /// </summary>
        [DataMember(Name = "assessment")]
        public AppAssessSettings Assess { get; set; }

        /// <summary>
        /// Represents exclusions (suppressions) added to the assess agent.
        /// </summary>
        [DataMember(Name = "exceptions")]
        public AppExclusionSettings Exclusions { get; set; }

        /// <summary>
        /// Represents sensitive data masking rules.
        /// </summary>
        [DataMember(Name = "sensitive_data_masking_policy")]
        public DataMaskingSettings DataMaskingSettings { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // Each nested setting is compared with the static Equals, so two null settings count
            // as equal and a single null does not.
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            var test = (AppCreationSettings)obj;
            return Equals(Protect, test.Protect)
                && Equals(Exclusions, test.Exclusions)
                && Equals(Assess, test.Assess)
                && Equals(DataMaskingSettings, test.DataMaskingSettings);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();
    }
}
