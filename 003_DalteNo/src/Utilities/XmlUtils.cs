using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DalteNo.Utilities
{
	public static class XmlUtils
	{
		private static readonly XmlSerializerNamespaces Ns = new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", "") });
		/// <summary>
		/// CheckCharacters is off so text with characters invalid in XML is written rather than
		/// throwing.
		/// </summary>
		private static readonly XmlWriterSettings XmlWriterSettingsIndent = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true, NewLineHandling = NewLineHandling.None, CheckCharacters = false };
		private static readonly XmlWriterSettings XmlWriterSettingsNoIndent = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false, NewLineHandling = NewLineHandling.None, CheckCharacters = false };

		/// <summary>
		/// No XML declaration and an empty default namespace, so the output carries no xmlns
		/// attributes.
		/// </summary>
		public static void XmlSerializeToStream(Stream stream, Object objectInstance)
		{
			var serializer = new XmlSerializer(objectInstance.GetType());

			using (var xmlWriter = XmlWriter.Create(stream, XmlWriterSettingsIndent))
			{
				serializer.Serialize(xmlWriter, objectInstance, Ns);
			}
		}

		public static string XmlSerializeToString(Object objectInstance)
		{
			var serializer = new XmlSerializer(objectInstance.GetType());
			var sb = new StringBuilder();
			// Same settings as the stream overload but without indentation, giving a single-line
			// string.
			using (var xmlWriter = XmlWriter.Create(sb, XmlWriterSettingsNoIndent))
			{
				serializer.Serialize(xmlWriter, objectInstance, Ns);
				return sb.ToString();
			}
		}

		/// <summary>
		/// Deserializes an xml string to the specified object
		/// </summary>
		/// <typeparam name="T">class</typeparam>
		/// <param name="objectData">string to deserialize</param>
		/// <returns>Deserialized object of specified type</returns>
		public static T XmlDeserializeFromString<T>(string objectData)
		{
			return (T) XmlDeserializeFromString(objectData, typeof(T), true);
		}

		/// <summary>
		/// Deserializes an xml string to the specified object
		/// </summary>
		/// <param name="objectData">string to deserialize</param>
		/// <param name="type">Type to attempt deserialization to</param>
		/// <param name="normalize">True: normals data to server specification</param>
		public static object XmlDeserializeFromString(string objectData, Type type, bool normalize)
		{
			object result;
			try
			{
				var serializer = new XmlSerializer(type);
				using (TextReader tr = new StringReader(objectData))
				{
					using (var input = new XmlTextReader(tr))
					{
						// No resolver and DTDs prohibited, so external entities and DTD expansion
						// are never processed.
						input.XmlResolver = null;
						input.ProhibitDtd = true;
						input.Normalization = normalize;

						result = serializer.Deserialize(input);
					}
				}
			}
			catch (InvalidOperationException e)
			{
				// The full XML is written to the log but kept out of the thrown message.
				Logging.LogError("Error deserializing XML for type: {0}.  Exception data: {1}.  Xml was {2}.", type.Name, e, objectData);
				throw new XmlUtilException(string.Format("Error deserializing XML for type: {0}.", type.Name));
			}
			return result;
		}

		/// <summary>
		/// Create an XMLReader from a string that has DTD processing disabled and throws on invalid xml
		/// </summary>
		public static XmlReader CreateSafeXmlReader(string xml)
		{
			var textReader = new StringReader(xml);

			var xmlReaderSettings = new XmlReaderSettings
			{
				ProhibitDtd = true, // Disallows document type definitions
				XmlResolver = null, // Controls if documents are resovled.
				CloseInput = true,
			};

			var reader = XmlReader.Create(textReader, xmlReaderSettings);

			return reader;
		}

		public static string GetAttributeValue(XmlNode node, string attrName)
		{
			var attr = node.Attributes[attrName];
			// A missing attribute gives an empty string, so absent and empty cannot be told apart.
			if (attr == null)
				return string.Empty;
			return attr.Value;
		}

		public static bool GetBoolAttribute(XmlNode node, string attrName, bool defaultValue = false)
		{
			var attr = node.Attributes[attrName];
			if (attr == null)
				return defaultValue;
			// Throws FormatException on anything other than "true" or "false" in any letter case;
			// only a missing attribute falls back to the default.
			return bool.Parse(attr.Value);
		}

		public static int GetIntAttribute(XmlNode node, string attrName, int defaultValue)
		{
			// Handle the not-found case
			if (node?.Attributes == null)
				return defaultValue;
			// A missing or non-numeric attribute yields the default instead of throwing.
			if (int.TryParse(node.Attributes[attrName]?.Value, out var result))
				return result;
			return defaultValue;
		}
	}

	/// <summary>
	/// This class is for actual XML exceptions.
	/// </summary>
	[Serializable]
	public class XmlUtilException : Exception
	{
		public XmlUtilException()
		{
		}
		public XmlUtilException(string message)
			: base(message)
		{
		}

		public XmlUtilException(string message, Exception e)
			: base(message, e)
		{
		}

		protected XmlUtilException(SerializationInfo info, StreamingContext sc)
			: base(info, sc)
		{ }
	}
}
