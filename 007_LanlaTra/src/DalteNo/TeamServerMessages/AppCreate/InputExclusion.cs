/*
 * Narrows a URL exclusion to one named input of a given type. Equality and the text form add these
 * two fields after the UrlExclusion work.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System.Runtime.Serialization;

    [DataContract]
    public class InputExclusion : UrlExclusion
    {
        [DataMember(Name = "inputName")] public string InputName { get; set; }

        [DataMember(Name = "inputType")] public ExclusionInputType InputType { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            InputExclusion other = (InputExclusion)obj;
            // base.Equals runs both the UrlExclusion and RuleExclusion comparisons, and InputName
            // uses string ==, which is ordinal and case-sensitive.
            return base.Equals(obj) &&
                   InputName == other.InputName &&
                   InputType == other.InputType;
        }

        public override int GetHashCode()
        {
            // The hash passes through UrlExclusion to RuleExclusion, so it depends only on Name.
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}, InputName: \"{1}\", InputType: {2}", base.ToString(), InputName, InputType);
        }
    }
}
