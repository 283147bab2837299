/*
 * XML helpers for serialization and attribute reading, plus a dedicated exception type. Both
 * serializers omit the XML declaration and the default namespace declarations; one writes indented
 * XML to a stream, the other compact XML to a string. Deserialization reads through an
 * XmlTextReader with DTDs prohibited and no resolver. It logs an InvalidOperationException and
 * rethrows it as XmlUtilException. The attribute getters turn missing attributes into an empty
 * string or a caller default.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using DalteNo.Logs;


namespace DalteNo.Utilities
{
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

        /// <summary>
        /// This serialization constructor lets the [Serializable] exception be rebuilt from
        /// serialized data.
        /// </summary>
        protected XmlUtilException(SerializationInfo info, StreamingContext sc)
            : base(info, sc)
        {
        }
    }

    /// <summary>
    /// Wrapper around XML serialization for writing to XML
    /// </summary>
    public static class XmlUtils
    {
        /// <summary>
        /// A single empty prefix mapped to the empty namespace stops XmlSerializer from adding its
        /// default xmlns:xsi and xmlns:xsd declarations.
        /// </summary>
        private static readonly XmlSerializerNamespaces s_emptyNamespaces = new XmlSerializerNamespaces(
            new XmlQualifiedName[] {
                new XmlQualifiedName("", "")
            });

        /// <summary>
        /// CheckCharacters = false lets characters that are invalid in XML be written without
        /// throwing. NewLineHandling.None writes newlines in content unchanged.
        /// </summary>
        private static readonly XmlWriterSettings s_indentedWriterSettings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Indent = true,
            NewLineHandling = NewLineHandling.None,
            CheckCharacters = false,
        };

        public static void XmlSerializeToStream(Stream stream, object objectInstance)
        {
            // The serializer is built from the runtime type, so a derived instance is written with
            // its own members. A null instance throws at GetType.
            var serializer = new XmlSerializer(objectInstance.GetType());

            // Disposing the writer flushes it. Because CloseOutput defaults to false, the caller's
            // stream stays open.
            using (var writer = XmlWriter.Create(stream, s_indentedWriterSettings))
            {
                serializer.Serialize(writer, objectInstance, s_emptyNamespaces);
            }
        }

        private static readonly XmlWriterSettings s_compactWriterSettings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Indent = false,
            NewLineHandling = NewLineHandling.None,
            CheckCharacters = false,
        };

        public static string XmlSerializeToString(object objectInstance)
        {
            var serializer = new XmlSerializer(objectInstance.GetType());
            var result = new StringBuilder();

            using (var writer = XmlWriter.Create(result, s_compactWriterSettings))
            {
                serializer.Serialize(writer, objectInstance, s_emptyNamespaces);
                return result.ToString();
            }
        }

        public static T XmlDeserializeFromString<T>(string objectData)
        {
            // The generic overload always turns normalization on.
            return (T)XmlDeserializeFromString(objectData, typeof(T), true);
        }

        public static object XmlDeserializeFromString(string objectData, Type type, bool normalize)
        {
            object result;
            try
            {
                var serializer = new XmlSerializer(type);
                using (TextReader tr = new StringReader(objectData))
                {
                    using (var xmlTextReader = new XmlTextReader(tr))
                    {
                        // With no resolver and DTDs prohibited, a DOCTYPE makes reading fail.
                        // XmlSerializer reports that as an InvalidOperationException, which ends
                        // up as XmlUtilException below.
                        xmlTextReader.XmlResolver = null;
                        xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
                        xmlTextReader.Normalization = normalize;
                        result = serializer.Deserialize(xmlTextReader);
                    }
                }
            }
            catch (InvalidOperationException ioe)
            {
                // The log gets the full exception and the raw XML. The thrown exception carries
                // only the type name and no inner exception.
                Logging.LogError($"Error deserializing XML for type: {type.Name}.  Exception data: {ioe}.  Xml was {objectData}.");
                throw new XmlUtilException($"Error deserializing XML for type: {type.Name}.");
            }

            return result;
        }

        /// <summary>
        /// Create an XmlReader which won't resolve external entities.
        /// Used to prevent XXE exploits.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static XmlReader CreateSafeXmlReader(string xml)
        {
            // CloseInput = true makes disposing the returned reader also dispose this
            // StringReader, so the caller owns just the reader.
            var xmlStringReader = new StringReader(xml);
            var xmlReaderSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                CloseInput = true
            };
            return XmlReader.Create(xmlStringReader, xmlReaderSettings);
        }

        public static string GetAttributeValue(XmlNode node, string attrName)
        {
            var attr = node.Attributes[attrName];
            // A missing attribute and an empty attribute both give string.Empty.
            return attr != null ? attr.Value : string.Empty;
        }

        public static bool GetBoolAttribute(XmlNode node, string attrName, bool defaultValue = false)
        {
            var attr = node.Attributes[attrName];
            // The default is used only when the attribute is missing. bool.Parse accepts "true" or
            // "false" in any case, and values such as "1" throw FormatException.
            return attr != null ? bool.Parse(attr.Value) : defaultValue;
        }

        public static int GetIntAttribute(XmlNode node, string attrName, int defaultValue)
        {
            // A null node, or a node without an attribute collection, returns the default.
            XmlAttributeCollection attributes = node?.Attributes;
            if (attributes == null)
            {
                return defaultValue;
            }

            XmlAttribute attribute = node.Attributes[attrName];
            // A missing attribute passes null to TryParse, which fails, so the default comes back:
            // "12" gives 12, while "abc" or no attribute gives defaultValue.
            if (int.TryParse(attribute == null ? null : attribute.Value, out var attrValue))
            {
                return attrValue;
            }

            return defaultValue;
        }
    }
}
