using System.Collections.Generic;
using System.Runtime.Serialization;


namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Reply to an application registration. Only Success, Messages and Settings take part in
    /// equality; Reactions are ignored.
    /// </summary>
    [DataContract]
    public class AppCreateResponse
    {
        private bool success;
        private IList<string> messages;
        private AppCreationSettings settings;
        private IList<Reaction> reactions;

        // Upon successful creation of a TeamServer application, returns true
        [DataMember(Name = "success")]
        public bool Success
        {
            get { return success; }
            set { success = value; }
        }

        // If there were any messages generated at creation time, they will
        // be enumerated here.
        [DataMember(Name = "messages")]
        public IList<string> Messages
        {
            get { return messages; }
            set { messages = value; }
        }

        // Assuming fresh creation, this will be the default settings for this application.
        [DataMember(Name = "settings")]
        public AppCreationSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        // Assuming a fresh creation, this will be default reaction values based upon the templates.
        [DataMember(Name = "reactions")]
        public IList<Reaction> Reactions
        {
            get { return reactions; }
            set { reactions = value; }
        }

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

            AppCreateResponse other = (AppCreateResponse) obj;
            // Settings are compared through object.Equals, so a null Settings on either side
            // is handled. Messages are compared through
            // CollectionUtil.IsSameList.
            return Success == other.Success
                   && Utilities.CollectionUtil.IsSameList(Messages, other.Messages)
                   && object.Equals(Settings, other.Settings);
        }

        /// <summary>
        /// Hash stays identity-based, so two instances that compare equal can still hash
        /// differently; avoid using these as dictionary keys or set members.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
