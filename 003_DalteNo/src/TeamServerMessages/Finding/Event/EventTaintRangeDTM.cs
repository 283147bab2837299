/*
 * A taint tag and its range string for an event or object. Assignments to Tag pass through a
 * setter that merges two LDAP tag names into one. The constructor's assignment of "" goes through
 * the same setter.
 */
using System;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Finding.Event
{
    [ProtoContract]
    [DataContract()]
    public class EventTaintRangeDTM
    {
        public EventTaintRangeDTM()
        {
            Tag = "";
            Range = "";
        }

        /// <summary>
        /// Backing store for Tag; the Tag setter writes it and the getter returns it.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(1)]
        private string _convertedTag;

        [DataMember(Name = "tag")]
        [ProtoMember(2)]
        public string Tag
        {
            // "LDAP_DN_ENCODED" and "LDAP_FILTER_ENCODED" are both stored as "LDAP_ENCODED". Any
            // other value, including null, is stored unchanged. Example: setting "LDAP_DN_ENCODED"
            // makes Tag read back "LDAP_ENCODED".
            set
            {
                if(value != null)
                {
                    if (value == "LDAP_DN_ENCODED" || value == "LDAP_FILTER_ENCODED")
                    {
                        _convertedTag = "LDAP_ENCODED";
                        return;
                    }
                }
                _convertedTag = value;
            }
            get
            {
                return _convertedTag;
            }
        }

        [DataMember(Name = "range")]
        [ProtoMember(3)]
        public string Range { get; set; }
    }
}
