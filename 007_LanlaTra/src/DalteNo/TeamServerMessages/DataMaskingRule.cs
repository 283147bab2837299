/*
 * Describes one masking rule, with its identifier serialized as "id" and a keyword list; equality
 * needs the same identifier and matching keywords.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Represents a sensitive data masking rule to send on App Create.
    /// </summary>
    [DataContract]
    public class DataMaskingRule
    {
        /// <summary>
        /// The C# name differs from the wire name, because this property is read and written as
        /// "id" in JSON.
        /// </summary>
        [DataMember(Name = "id")]
        public string Name { get; set; }

        [DataMember(Name = "keywords")]
        public IList<string> Keywords { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj is null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            var test = (DataMaskingRule)obj;
            // String == compares by value, so two null names also count as equal.
            return Name == test.Name
                && CollectionUtil.IsSameList(Keywords, test.Keywords);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();
    }
}
