/*
 * Input exclusion data contract that adds an input name and type to the URL exclusion it extends;
 * Equals, GetHashCode and ToString each run the base version first and then add these two fields.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Input exclusion settings for a close-door application
    /// </summary>
    [DataContract]
    public class InputExclusion : UrlExclusion
    {
        /// <summary>
        /// the name of input 
        /// </summary>
        [DataMember(Name = "inputName")]
        public string InputName { get; set; }

        /// <summary>
        /// the type of input
        /// </summary>
        [DataMember(Name = "inputType")]
        public ExclusionInputType InputType { get; set; }

        public override bool Equals(object obj)
        {
            // An exact runtime type match is required, so an InputExclusion never equals a plain
            // UrlExclusion with the same fields.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }

            InputExclusion that = (InputExclusion)obj;

            return base.Equals(obj) && (InputName == that.InputName && InputType == that.InputType);
        }

        /// <summary>
        /// Only Name feeds the hash, through RuleExclusion.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public override string ToString()
        {
            return string.Format("{0}, InputName: \"{1}\", InputType: {2}", base.ToString(), InputName, InputType);
        }
    }
}
