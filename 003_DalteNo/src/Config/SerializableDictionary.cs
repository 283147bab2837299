using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DalteNo.Config
{
	/// <summary>
	/// This class serializes a regular dictionary (which Microsoft's XML serializer normally fails to do
	/// because it can't support indexable objects)
	/// </summary>
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>, IXmlSerializable
	{
		/// <summary>
		/// This is an XML serializer-friendly implementation of a regular old System.Collections.Generic.Dictionary.  Use it whenever you want
		/// an indexed object that marshalls well to and from XML.
		/// </summary>
		public SerializableDictionary() { }

		/// <summary>
		///  This is an XML serializer-friendly implementation of a regular old System.Collections.Generic.Dictionary.  Use it whenever you want
		///  an indexed object that marshalls well to and from XML.
		/// </summary>
		/// <param name="initialDictionary"></param>
		public SerializableDictionary(IDictionary<TKey, TValue> initialDictionary) : base(initialDictionary) { }

		/// <summary>
		/// Skipped for our purposes.
		/// </summary>
		/// <returns></returns>
		public XmlSchema GetSchema()
		{
			// IXmlSerializable allows a null schema here.
			return null;
		}

		/// <summary>
		/// Deserializes the data from an XML node
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

			// An empty element such as <dictionary/> has no end tag, so the method returns right
			// after stepping past it.
			bool wasEmpty = reader.IsEmptyElement;
			reader.Read();

			if (wasEmpty)
				return;

			while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
			{
				// Each entry is expected as item, then key, then value, in exactly that order,
				// matching what WriteXml produces.
				reader.ReadStartElement("item");

				reader.ReadStartElement("key");
				TKey key = (TKey)keySerializer.Deserialize(reader);
				reader.ReadEndElement();

				reader.ReadStartElement("value");
				TValue value = (TValue)valueSerializer.Deserialize(reader);
				reader.ReadEndElement();

				// Add throws when a key appears twice, so a duplicated key makes the whole read
				// fail.
				this.Add(key, value);

				reader.ReadEndElement();
				// MoveToContent skips whitespace between items, so the loop sees the next item or
				// the closing tag.
				reader.MoveToContent();
			}
			// This consumes the wrapper's end tag, leaving the reader on the next sibling as
			// XmlSerializer expects.
			reader.ReadEndElement();
		}

		/// <summary>
		/// Serializes the data to an XML node.
		/// </summary>
		public void WriteXml(XmlWriter writer)
		{
			XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
			XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

			// Only the items are written; the serializer writes the wrapping root element.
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
