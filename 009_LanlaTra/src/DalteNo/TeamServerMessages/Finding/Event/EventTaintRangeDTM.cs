/*
 * Pairs a tag with a range string for one tainted span, and normalizes the tag as it is assigned.
 */
using ProtoBuf;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract]
    public class EventTaintRangeDTM
    {

        [ProtoMember(1)]
        [IgnoreDataMember]
        private string _convertedTag;

        [ProtoMember(2)]
        [DataMember(Name = "tag")]
        public string Tag {
            get{ return this._convertedTag; }
            // Both LDAP_DN_ENCODED and LDAP_FILTER_ENCODED are stored as LDAP_ENCODED, so setting
            // either and reading Tag back returns LDAP_ENCODED. Any other value, including null,
            // is stored unchanged.
            set{
                if(value == "LDAP_DN_ENCODED" || value == "LDAP_FILTER_ENCODED")
                {
                    _convertedTag = "LDAP_ENCODED";
                }
                else
                {
                    _convertedTag = value;
                }
            }
        }

        [ProtoMember(3)]
        [DataMember(Name = "range")]
        public string Range { get; set; }

        public EventTaintRangeDTM()
        {
            // Assigned through the property setter; the empty string fails both LDAP comparisons
            // and is stored as is.
            this.Tag = "";
            this.Range = "";
        }
    }
}
