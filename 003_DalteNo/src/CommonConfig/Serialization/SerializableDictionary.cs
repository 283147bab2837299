/*
 * Lets a Dictionary be written and read by XmlSerializer, which does not handle dictionaries
 * itself, by implementing IXmlSerializable with a fixed item/key/value layout. Each entry becomes
 * an item element holding a key element and a value element, each wrapping the XmlSerializer
 * output for TKey or TValue. ReadXml accepts only the layout WriteXml produces, so the element
 * names in both methods must change together.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DalteNo.CommonConfig.Serialization
{
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary() : base() { }
        public SerializableDictionary(IDictionary<TKey, TValue> initialDictionary) : base(initialDictionary) { }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Checked before Read because afterwards the reader has moved past the element; an
            // empty <dictionary/> has no end tag left to consume.
            bool wasEmpty = reader.IsEmptyElement;

            reader.Read();

            if (wasEmpty)
            {
                return;
            }

            // Loops until the dictionary's closing tag. The MoveToContent at the end of each pass
            // skips whitespace so this check sees the next item or the end tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");

                var key = (TKey)keySerializer.Deserialize(reader);

                reader.ReadEndElement();

                reader.ReadStartElement("value");

                var value = (TValue)valueSerializer.Deserialize(reader);

                reader.ReadEndElement();

                // Add throws ArgumentException on a key repeated in the XML instead of overwriting
                // the earlier entry.
                Add(key, value);

                reader.ReadEndElement();

                reader.MoveToContent();
            }

            // Consumes the closing tag so the caller's reader is left just after this element.
            reader.ReadEndElement();

        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // No outer element is written here; the serializer that calls WriteXml writes the
            // wrapper, named dictionary when this type is the root.
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
