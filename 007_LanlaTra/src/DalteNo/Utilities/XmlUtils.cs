/*
 * Helpers that read child-element and attribute values from XML, falling back to defaults when a
 * node is absent, build an XmlReader that refuses DTDs, and define an exception type for XML
 * utility errors.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Utilities
{
    public static class XmlUtils
    {
        public static string? GetStringXElementValue(XElement? parent, string name)
        {
            // Only the first child with this name is read; a null parent or missing child falls
            // through to the empty-string result, as does an element written as <name/>.
            var node = parent?.Element(name);

            if (node != null && !node.IsEmpty)
            {
                return node.Value;
            }

            return string.Empty;
        }

        public static bool GetBoolXElementValue(XElement? parent, string name)
        {
            var node = parent?.Element(name);

            if (node != null && !node.IsEmpty)
            {
                // Text that bool.TryParse rejects, such as "1" or "yes", yields false, the same as
                // a missing element.
                if (bool.TryParse(node.Value, out var val))
                {
                    return val;
                }
            }

            return false;
        }

        public static long GetLongXElementValue(XElement? parent, string name)
        {
            var node = parent?.Element(name);

            if (node != null && !node.IsEmpty)
            {
                // Values outside long's range or non-numeric text return 0, indistinguishable from
                // a stored 0.
                if (long.TryParse(node.Value, out var val))
                {
                    return val;
                }
            }

            return 0;
        }

        public static int GetIntXElementValue(XElement? parent, string name)
        {
            var node = parent?.Element(name);

            if (node != null && !node.IsEmpty)
            {
                if (int.TryParse(node.Value, out var val))
                {
                    return val;
                }
            }

            return 0;
        }

        public static XmlReader CreateSafeXmlReader(string xml)
        {
            var sr = new StringReader(xml);
            // Prohibit makes the reader throw on any DOCTYPE, and the null resolver stops external
            // entities from being fetched; CloseInput lets disposing the reader dispose the
            // StringReader.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                CloseInput = true
            };

            return XmlReader.Create(sr, settings);
        }

        public static string? GetAttributeValue(XmlNode node, string attrName)
        {
            var attributes = node.Attributes;
            // A node kind without an attribute collection and a missing attribute both return an
            // empty string.
            XmlAttribute? attr = attributes == null ? null : attributes[attrName];

            if (attr == null)
            {
                return string.Empty;
            }
            else
            {
                return attr.Value;
            }
        }

        public static bool GetBoolAttribute(XmlNode node, string attrName, bool defaultValue = false)
        {
            var attributes = node.Attributes;
            XmlAttribute? attr = attributes == null ? null : attributes[attrName];

            if (attr == null)
            {
                return defaultValue;
            }
            else
            {
                // Unlike the missing case, an attribute present with text other than true/false
                // makes bool.Parse throw FormatException.
                return bool.Parse(attr.Value);
            }
        }
    }

    [Serializable]
    public class XmlUtilException : Exception
    {
        public XmlUtilException()
            : base()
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

        protected XmlUtilException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext sc)
            : base(info, sc)
        {
        }
    }
}
