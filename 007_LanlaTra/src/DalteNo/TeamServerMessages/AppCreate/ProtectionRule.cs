/*
 * Describes one protection rule by id, name, mode and block-at-entry flag. Equality compares all
 * four fields, and the hash is built from the same four fields.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ProtectionRule
    {
        [DataMember(Name = "id")] public string Id { get; set; }

        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "mode")] public ProtectionMode Mode { get; set; }

        [DataMember(Name = "blockAtEntry")] public bool BlockAtEntry { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            ProtectionRule other = (ProtectionRule)obj;
            return Name == other.Name &&
                   Mode == other.Mode &&
                   BlockAtEntry == other.BlockAtEntry &&
                   Id == other.Id;
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply wrap instead of throwing in overflow-checked builds. For
            // example, with Id and Name null, Mode hashing to 2 and BlockAtEntry true (hash 1),
            // the steps give 0, then 0, then 2, then 2*397^1 = 795.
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
