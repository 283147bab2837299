/*
 * A name/value string pair, written as XML attributes and as protobuf fields 1 and 2, with an
 * empty constructor for serializers.
 */
using ProtoBuf;
using System;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages
{
    [Serializable]
    [ProtoContract]
    public class NameValuePair
    {
        [ProtoMember(1)]
        [XmlAttribute]
        public string name { get; set; }
        [ProtoMember(2)]
        [XmlAttribute]
        public string value { get; set; }

        public NameValuePair() { }

        public NameValuePair(string n, string v)
        {
            name = n;
            value = v;
        }
    }
}
