/*
 * Lets a Dictionary round-trip through XmlSerializer. WriteXml writes one item element per entry,
 * with key and value children serialized by XmlSerializer for TKey and TValue, and ReadXml reads
 * that same layout back. The outer dictionary element is written and opened by the calling
 * serializer, not here. Config.PublishConfigUpdate hands a string-to-string instance to the cache.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DalteNo.CommonConfig.Serialization
{
    /// <summary>
    /// Used for serializing and deserializing dictionaries when persisting to a file or sending
    /// across the network
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary() { }

        public SerializableDictionary(IDictionary<TKey, TValue> initialDictionary) : base(initialDictionary) { }

        public XmlSchema GetSchema()
        {
            return (null);
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // A self-closing element such as <dictionary/> has no end tag, so after Read steps
            // past it the method must return before ReadEndElement runs.
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            // Each pass consumes one complete item element, until the dictionary's closing tag is
            // reached.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws ArgumentException when the XML repeats a key, so a duplicate stops
                // the read instead of overwriting.
                this.Add(key, value);

                reader.ReadEndElement();
                // Skips whitespace between items, so the loop test sees the next item or the
                // closing tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (var key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                var value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }


    }
}
