/*
 * Defines the event records that a finding carries, each mapped for both XmlSerializer and
 * protobuf-net. EventCollection holds an array of EventBase objects. Their concrete type,
 * PropagationEvent or MethodEvent, is chosen by XML element name on one side and by ProtoInclude
 * numbers on the other. Each event carries clrObject values, taint ranges, stack frames and an
 * EventBaseProperties bag, which writes and reads its own k/v markup so that a dictionary can
 * appear in XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;

using ProtoBuf;

using DalteNo.Utilities;
using DalteNo.TeamServerMessages.Finding.Event;

namespace DalteNo.TeamServerMessages
{
    [ProtoBuf.ProtoContract]
    [XmlType(AnonymousType = true)]
    public class EventCollection
    {
        /// <summary>
        /// Zero-length, so one shared instance serves every empty collection.
        /// </summary>
        private static EventBase[] _emptyEventBaseArray = new EventBase[0];

        public EventCollection()
        {
            Events = _emptyEventBaseArray;
        }

        /// <summary>
        /// The list is copied into a new array, so later changes to the list do not reach Events; a
        /// null list throws here.
        /// </summary>
        public EventCollection(List<EventBase> events)
        {
            Events = events.ToArray();
        }


        /// <summary>
        /// With XmlElement on an array, events appear directly inside the collection element with
        /// no wrapper. A PropagationEvent is written as propagation-event and a MethodEvent as
        /// method-event, and reading reverses that choice.
        /// </summary>
        [XmlElement(ElementName = "propagation-event", Type = typeof(PropagationEvent), Namespace = "")]
        [XmlElement(ElementName = "method-event", Type = typeof(MethodEvent), Namespace = "")]
        [ProtoBuf.ProtoMember(1)]
        public EventBase[] Events
        {
            get;
            set;
        }
    }

    [ProtoBuf.ProtoContract]
    [XmlType(AnonymousType = true)]
    public class ParentObjectIdCollection
    {
        [XmlElement(ElementName = "id", Type = typeof(long), Namespace = "")]
        [ProtoBuf.ProtoMember(1)]
        public long[] Ids { get; set; }
    }

    /// <summary>
    /// The ProtoInclude numbers 400 and 401 tell protobuf-net which subclass a message holds; they
    /// must not reuse any base member number, and those run from 1 to 12.
    /// </summary>
    [ProtoBuf.ProtoContract,
    ProtoBuf.ProtoInclude(400, typeof(PropagationEvent)),
    ProtoBuf.ProtoInclude(401, typeof(MethodEvent))]
    [XmlInclude(typeof(PropagationEvent))]
    [XmlInclude(typeof(MethodEvent))]
    [XmlRoot(ElementName = "EventBase", Namespace = "")]
    public abstract class EventBase
    {

        [ProtoBuf.ProtoMember(1)]
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string signature { get; set; }

        [XmlArray("taint-ranges")]
        [XmlArrayItem("taint-range", typeof(TaintRange), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [ProtoBuf.ProtoMember(2)]
        public TaintRange[] taintRanges { get; set; }

        /// <summary>
        /// IsNullable makes a null value appear as an element marked xsi:nil rather than being left
        /// out; returnField below behaves the same way.
        /// </summary>
        [XmlElement("object", IsNullable = true)]
        [ProtoBuf.ProtoMember(3)]
        public clrObject thisObject { get; set; }

        /// <summary>
        /// With no XmlArray name, the wrapper element takes the property name, args, with one arg
        /// child per object; stack below likewise yields a stack wrapper of frame elements.
        /// </summary>
        [XmlArrayItem("arg", typeof(clrObject), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [ProtoBuf.ProtoMember(4)]
        public clrObject[] args { get; set; }

        [XmlElement("return", IsNullable = true)]
        [ProtoBuf.ProtoMember(5)]
        public clrObject returnField { get; set; }

        [XmlArrayItem("frame", typeof(string), Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [ProtoBuf.ProtoMember(6)]
        public string[] stack { get; set; }

        [XmlAttribute(AttributeName = "time")]
        [ProtoBuf.ProtoMember(7)]
        public long time { get; set; }

        [XmlAttribute(AttributeName = "type")]
        [ProtoBuf.ProtoMember(8)]
        public string EventType { get; set; }

        [XmlAttribute(AttributeName = "objectId")]
        [ProtoBuf.ProtoMember(9)]
        public long ObjectId { get; set; }

        [XmlElement(ElementName = "parentObjectIds")]
        [ProtoBuf.ProtoMember(10)]
        public ParentObjectIdCollection ParentObjectIds { get; set; }

        [XmlElement("properties")]
        [ProtoMember(11)]
        public EventBaseProperties Properties { get; set; }

        [XmlArray("sources")]
        [XmlArrayItem("source", typeof(InputOriginSource), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [ProtoBuf.ProtoMember(12)]
        public InputOriginSource[] InputOriginSources { get; set; }

    }

    [ProtoContract]
    public class TaintRange
    {
        [XmlElement("tag")]
        [ProtoBuf.ProtoMember(1)]
        public string Tag { get; set; }

        [XmlElement("range")]
        [ProtoBuf.ProtoMember(2)]
        public string Range { get; set; }
    }

    [ProtoContract]
    public class InputOriginSource
    {
        [XmlAttribute("type")]
        [ProtoBuf.ProtoMember(1)]
        public InputOriginSourceType Type { get; set; }

        [XmlAttribute("name")]
        [ProtoBuf.ProtoMember(2)]
        public string Name { get; set; }

        public InputOriginSource()
        {

        }

        public InputOriginSource(InputOriginSourceType type, string name)
        {
            this.Type = type;
            this.Name = name;
        }
    }

    /// <summary>
    /// The value becomes the element's text, with tracked and hashCode as attributes, as in &lt;arg
    /// tracked="true" hashCode="42"&gt;abc&lt;/arg&gt;.
    /// </summary>
    [ProtoContract]
    [XmlRoot(IsNullable = true, Namespace = "")]
    public class clrObject
    {
        [XmlAttribute]
        [ProtoBuf.ProtoMember(1)]
        public bool tracked { get; set; }

        [XmlAttribute]
        [ProtoBuf.ProtoMember(2)]
        public int hashCode { get; set; }

        [XmlText]
        [ProtoBuf.ProtoMember(3)]
        public string value { get; set; }
    }


    /// <summary>
    /// Its member numbers 1 to 3 live in the subclass's own protobuf message, reached through
    /// include 400, so they do not clash with the base members of the same numbers.
    /// </summary>
    [System.SerializableAttribute()]
    [ProtoContract]
    public class PropagationEvent : EventBase
    {
        [XmlAttribute(AttributeName="source")]
        [ProtoBuf.ProtoMember(1)]
        public string Source { get; set; }

        [XmlAttribute(AttributeName="target")]
        [ProtoBuf.ProtoMember(2)]
        public string Target { get; set; }

        /// <summary>
        /// There is no tags element on the actual XML.  Instead, the array of strings
        /// is serialized (in a custom method) to the tags attribute of the Propagation event element.
        /// If this were a regular array, it would be serialized into an element named "Tags" with
        /// an array of string elements inside it of "<string>".  I don't want Tags or string elements, so this is required.
        /// </summary>
        [XmlIgnore]
        [ProtoBuf.ProtoMember(3)]
        public string[] Tags { get; set; }

        /// <summary>
        /// Only use this property for serializing.  You could use the Tags property, but your string array will end
        /// up serialized in XML to an element named "Tags" with a repeating element called "string" inside of it.
        /// 
        /// This is not needed when deserializing.  There is no trace of tags recorded on the event element, and they
        /// aren't recorded anywhere else.
        /// </summary>
        [XmlAttribute(AttributeName="tags")]
        public string TagsSerialized 
        { 
            get
            {
                // Tags a and b give the attribute value "a,b"; a null or empty array gives null,
                // and the tags attribute is then omitted.
                return (Tags != null && Tags.Length > 0) ? String.Join(",", Tags) : null;
            }
            set
            {
                // Reading "a,b" restores two tags, and an empty value sets Tags to null, matching
                // what the getter would produce.
                if (!String.IsNullOrEmpty(value))
                {
                    Tags = value.Split(',');
                }
                else
                {
                    Tags = null;
                }
            }
        }

    }

    [System.SerializableAttribute()]
    [ProtoContract]
    public class MethodEvent : EventBase
    {
        [XmlAttribute(AttributeName = "source")]
        [ProtoBuf.ProtoMember(1)]
        public string Source { get; set; }
    }

    /// <summary>
    /// Each dictionary entry is written as a p element holding a k element for the key and a v
    /// element for the value, and ReadXml expects exactly that shape back.
    /// </summary>
    [ProtoContract]
    public class EventBaseProperties : IXmlSerializable
    {
        [ProtoBuf.ProtoMember(1)]
        public Dictionary<string, string> Properties { get; set; }

        public EventBaseProperties()
        {
            Properties = new Dictionary<string, string>();
        }

        public EventBaseProperties(Dictionary<string, string> properties)
        {
            Properties = properties;
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Any dictionary already present is replaced, so reading never merges with earlier
            // entries.
            Properties = new Dictionary<string, string>();
            // The flag must be read before ReadStartElement moves past the start tag. An empty
            // properties element has no end tag to read, so the method returns at once.
            bool isEmpty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isEmpty)
            {
                return;
            }
            while (reader.IsStartElement("p"))
            {
                reader.ReadStartElement("p");

                // k must come before v; a p element with them in the other order makes
                // ReadStartElement throw.
                reader.ReadStartElement("k");
                string key = reader.ReadString();
                reader.ReadEndElement();

                reader.ReadStartElement("v");
                string value = reader.ReadString();
                reader.ReadEndElement();

                // A key that appears twice makes Add throw, so duplicate keys in the input fail
                // the whole read.
                Properties.Add(key, value);

                reader.ReadEndElement();
            }
            // Consumes the closing tag of the properties element once no further p element
            // follows.
            reader.ReadEndElement();
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // Nothing is written for a null or empty dictionary, which leaves the properties
            // element with no children.
            if (Properties != null && Properties.Count > 0)
            {
                foreach (string key in Properties.Keys)
                {
                    writer.WriteStartElement("p");
                    writer.WriteStartElement("k");

                    // WriteString escapes markup characters itself, so only characters XML cannot
                    // hold need removing first.
                    writer.WriteString(XmlUtils.RemoveInvalidXmlChars(key));

                    writer.WriteEndElement();

                    string value = Properties[key];
                    writer.WriteStartElement("v");
                    writer.WriteString(XmlUtils.RemoveInvalidXmlChars(value));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }
        }
    }
}
