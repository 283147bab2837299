/*
 * Cleans, writes and reads XML. RemoveInvalidXmlChars filters text character by character.
 * XmlSerializeToString uses the two shared read-only settings fields to emit compact XML with no
 * declaration and no namespace declarations. The Get...XElementValue methods read a named child
 * element, and the attribute methods read a named attribute; each falls back to an empty string,
 * false, zero or a given default. CreateSafeXmlReader builds a reader that refuses DTDs.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DalteNo.Utilities
{
    public static class XmlUtils
    {
        /// <summary>
        /// Drops the characters XML 1.0 cannot hold (control characters, lone surrogates); null
        /// and empty text come back as they are.
        /// </summary>
        public static string RemoveInvalidXmlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (XmlConvert.IsXmlChar(text[i]))
                {
                    sb.Append(text[i]);
                }
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                {
                    sb.Append(text[i]).Append(text[++i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// An empty prefix mapped to an empty namespace keeps the serializer from adding the usual
        /// xsi and xsd namespace declarations to the root element.
        /// </summary>
        private static readonly XmlSerializerNamespaces s_emptyNamespaces = new XmlSerializerNamespaces(
            new XmlQualifiedName[] {
                new XmlQualifiedName("", "")
            });

        /// <summary>
        /// With CheckCharacters off, the writer does not reject characters XML cannot hold, so such
        /// text is written through unchanged.
        /// </summary>
        private static readonly XmlWriterSettings s_compactWriterSettings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Indent = false,
            NewLineHandling = NewLineHandling.None,
            CheckCharacters = false,
        };

        /// <summary>
        /// The text is read after the writer is disposed, so nothing buffered in it is lost.
        /// </summary>
        public static string XmlSerializeToString(object objectInstance)
        {
            // A null instance throws here, before any writer is created.
            var serializer = new XmlSerializer(objectInstance.GetType());
            var result = new StringBuilder();

            using (var writer = XmlWriter.Create(result, s_compactWriterSettings))
            {
                serializer.Serialize(writer, objectInstance, s_emptyNamespaces);
            }
            return result.ToString();
        }

        public static string GetStringXElementValue(XElement parent, string name)
        {
            // The loop body runs at most once, because child is set to null after the first pass.
            // A null parent, a missing child or a self-closing child gives string.Empty, while
            // <x></x> is not IsEmpty and returns its empty Value.
            for (XElement child = parent?.Element(name); child != null; child = null)
            {
                if (!child.IsEmpty)
                {
                    return child.Value;
                }
            }

            return string.Empty;
        }

        public static bool GetBoolXElementValue(XElement parent, string name)
        {
            for (XElement child = parent?.Element(name); child != null; child = null)
            {
                // bool.TryParse accepts only true or false in any letter case, so "1" or "yes"
                // falls through to false.
                if (!child.IsEmpty && bool.TryParse(child.Value, out bool outValue))
                {
                    return outValue;
                }
            }

            return false;
        }

        public static long GetLongXElementValue(XElement parent, string name)
        {
            for (var child = parent?.Element(name); child != null; child = null)
            {
                // Text such as "12a" fails to parse and gives 0, the same result as a stored zero.
                if (!child.IsEmpty && long.TryParse(child.Value, out long outValue))
                {
                    return outValue;
                }
            }

            return 0;
        }

        public static int GetIntXElementValue(XElement parent, string name)
        {
            for (var child = parent?.Element(name); child != null; child = null)
            {
                // A value out of int range, such as "3000000000", fails TryParse and yields 0.
                if (!child.IsEmpty && int.TryParse(child.Value, out int outValue))
                {
                    return outValue;
                }
            }

            return 0;
        }

        public static XmlReader CreateSafeXmlReader(string xml)
        {
            // A null string throws here. CloseInput makes disposing the returned reader also close
            // this StringReader, so the caller owns both through the reader.
            var stringReader = new StringReader(xml);
            // A DOCTYPE in the input raises an XmlException while reading, and with no resolver no
            // external resource is fetched.
            var set = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                CloseInput = true
            };
            return XmlReader.Create(stringReader, set);
        }

        public static string GetAttributeValue(XmlNode node, string attrName)
        {
            // The node must not be null. Attributes is null for non-element nodes, which then give
            // string.Empty.
            for (var attr = node.Attributes == null ? null : node.Attributes[attrName]; attr != null; attr = null)
            {
                return attr.Value;
            }

            return string.Empty;
        }

        public static bool GetBoolAttribute(XmlNode node, string attrName, bool defaultValue = false)
        {
            for (var attr = node.Attributes == null ? null : node.Attributes[attrName]; attr != null; attr = null)
            {
                // Only a missing attribute yields defaultValue; text that is present but not true
                // or false makes bool.Parse throw a FormatException.
                return bool.Parse(attr.Value);
            }

            return defaultValue;
        }

        public static int GetIntAttribute(XmlNode node, string attrName, int defaultValue)
        {
            XmlAttribute attribute = node?.Attributes?[attrName];
            // int.TryParse returns false for null, so a null node, a node without attributes, a
            // missing attribute or unparsable text all give defaultValue.
            return int.TryParse(attribute?.Value, out var attrValue) ? attrValue : defaultValue;
        }
    }

    [Serializable()]
    public class XmlUtilException : Exception
    {
        public XmlUtilException() : base()
        {
        }
        public XmlUtilException(string message) : base(message)
        {
        }
        public XmlUtilException(string message, Exception e) : base(message, e)
        {
        }
        protected XmlUtilException(SerializationInfo info, StreamingContext sc) : base(info, sc)
        {
        }
    }
}
