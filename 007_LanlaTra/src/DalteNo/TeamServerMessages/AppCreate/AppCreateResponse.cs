using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Serialization object to handle the TeamServer response for a create App request
    /// </summary>
    [DataContract]
    public class AppCreateResponse
    {
        /// <summary>
        /// Settings and Reactions may be absent, so check them for null before use even when this
        /// is true.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }
        [DataMember(Name = "messages")]
        public IList<string> Messages { get; set; }
        [DataMember(Name = "settings")]
        public AppCreationSettings Settings { get; set; }

        //set of actions that agent should take in response to the model
        [DataMember(Name = "reactions")]
        public IList<Reaction> Reactions { get; set; }

        /// <summary>
        /// Equality covers Success, Messages and Settings. Reactions is not compared, so responses
        /// differing only in reactions are equal.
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

            // This cast is safe because the exact type was checked above.
            AppCreateResponse other = (AppCreateResponse)obj;

            // object.Equals treats two null Settings as equal and delegates to
            // AppCreationSettings.Equals otherwise.
            return Success == other.Success &&
                CollectionUtil.IsSameList(Messages, other.Messages) &&
                object.Equals(Settings, other.Settings);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
