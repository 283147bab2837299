using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Response from Team Server for /api/ng/applications/create CLI operation.
    /// </summary>
    [DataContract]
    public class AppCreateResponse
    {
        /// <summary>
        /// True if Team Server responded with a 200 response.
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// List of status/error messages for the operation. Useful for validation errors.
        /// </summary>
        [DataMember(Name = "messages")]
        public IList<string> Messages { get; set; }

        /// <summary>
        /// App settings reported up by Team Server. Useful for debugging initial application creation errors.
        /// </summary>
        [DataMember(Name = "settings")]
        public AppCreationSettings Settings { get; set; }

        /// <summary>
        /// Dynamic UI interactions with the user originating from Team Server.
        /// </summary>
        [DataMember(Name = "reactions")]
        public IList<Reaction> Reactions { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // The exact-type check means a derived response never equals a base one, in either
            // direction.
            if (obj is null || this.GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var test = (AppCreateResponse)obj;
            // Reactions are left out of equality, so two responses that differ only in their
            // reactions compare equal.
            return Success == test.Success
                && CollectionUtil.IsSameList(Messages, test.Messages)
                && Equals(Settings, test.Settings);
        }

        /// <inheritdoc/>
        public override int GetHashCode() => base.GetHashCode();
    }
}
