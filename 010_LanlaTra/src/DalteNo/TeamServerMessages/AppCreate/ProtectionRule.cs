using System.Runtime.Serialization;


namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// A rule which determines how to protect or assess an application
    /// </summary>
    [DataContract]
    public class ProtectionRule
    {
        /// <summary>
        /// The unique rule id
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// A descriptive name of the rule
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// How the rule should behave.  
        /// </summary>
        [DataMember(Name = "mode")]
        /// <remarks>
        /// mode can be: 
        ///    off -  the rule is disabled.The rule will not assess or block any requests
        /// observe - report potential issues with legitimate(this is default)
        /// active - block potential issues
        ///        block - always block potential issues
        ///        block_at_perimeter - block potential issues at the perimeter(i.e.entry points)
        /// no_action - report potential issues with legitimate requests
        /// </remarks>
        public ProtectionMode Mode { get; set; }

        /// <summary>
        /// Indicate whether the evaluations should interrupt at perimeter (entry point)
        /// </summary>
        [DataMember(Name = "blockAtEntry")]
        public bool BlockAtEntry { get; set; }

        /// <summary>
        /// Rules are equal only when id, name, mode and the entry-point blocking flag all match.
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

            ProtectionRule that = (ProtectionRule)obj;

            // Id is compared like the other fields, so two rules with one id but different modes
            // are not equal.
            return Name == that.Name && Mode == that.Mode && BlockAtEntry == that.BlockAtEntry && Id == that.Id;
        }

        /// <summary>
        /// Built from the same four fields Equals compares, so equal rules hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = Id != null ? Id.GetHashCode() : 0;
                hash = (hash * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                hash = (hash * 397) ^ Mode.GetHashCode();
                hash = (hash * 397) ^ BlockAtEntry.GetHashCode();
                return hash;
            }
        }
    }
}
