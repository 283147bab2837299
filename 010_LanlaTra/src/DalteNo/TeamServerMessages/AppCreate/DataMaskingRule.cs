using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Rule that describes how to mask the data
    /// </summary>
    [DataContract]
    public class DataMaskingRule
    {
        /// <summary>
        /// Name of this rule
        /// </summary>
        [DataMember(Name = "id")]
        public string Name { get; set; }

        /// <summary>
        /// List of keywords that elements needs to contain to match this rule
        /// </summary>
        [DataMember(Name = "keywords")]
        public IList<string> Keywords { get; set; }

        /// <summary>
        /// Two rules are equal when they have the same runtime type, the same Name and keyword
        /// lists that IsSameList treats as the same.
        /// </summary>
        public override bool Equals(object obj)
        {
            // A subclass instance never equals a base instance, so equality stays symmetric across
            // the hierarchy.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }

            DataMaskingRule that = (DataMaskingRule)obj;

            return Name == that.Name && Keywords.IsSameList(that.Keywords);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
