/*
 * Retrieves an XmlTextReader's resolver in two reflection steps. It reads the reader's non-public
 * implementation field, then the resolver field on that System.Xml.XmlTextReaderImpl object. Both
 * fields are found once in the constructor, with names chosen by runtime. Lookups that fail are
 * logged, and GetResolver then returns null.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;
using System.Reflection;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    public class XmlTextReaderReflector : IXmlTextReaderReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XmlTextReaderReflector));

        private readonly FieldInfo _xmlImplField;
        private readonly FieldInfo _xmlResolverPropertyForXmlTextReader;

        public XmlTextReaderReflector(IRuntimeUtil runtimeUtil)
        {
            var xmlTextReader = typeof(XmlTextReader);
            // The internal type is looked up in the same assembly as XmlTextReader, because it
            // cannot be named directly.
            var xmlTextReaderImpl = xmlTextReader.Assembly.GetType("System.Xml.XmlTextReaderImpl");
            _xmlImplField = xmlTextReader.GetField(runtimeUtil.NetCore ? "_impl" : "impl", BindingFlags.Instance | BindingFlags.NonPublic);

            if (xmlTextReaderImpl == null)
            {
                Logger.Error("Failed to find 'System.Xml.XmlTextReaderImpl' type.");
                // Returning here leaves the resolver field null, so GetResolver returns null even
                // when the implementation field was found.
                return;
            }

            var xmlResolverName = runtimeUtil.NetCore ? "_xmlResolver" : "xmlResolver";

            _xmlResolverPropertyForXmlTextReader = xmlTextReaderImpl.GetField(xmlResolverName, BindingFlags.Instance | BindingFlags.NonPublic);

            if (_xmlResolverPropertyForXmlTextReader == null)
            {
                Logger.Error("Failed to find 'xmlResolver' field on 'System.Xml.XmlTextReaderImpl' type.");
            }
        }

        // this is for XmlTextReader.resolver
        public object GetResolver(XmlTextReader xmlTextReader)
        {
            // If either step is missing, the result is null, which reads as "no resolver".
            if (_xmlImplField == null || _xmlResolverPropertyForXmlTextReader == null)
            {
                return null;
            }

            var xmlTextReaderImpl = _xmlImplField.GetValue(xmlTextReader);

            if (xmlTextReaderImpl == null)
            {
                return null;
            }

            var resolver = _xmlResolverPropertyForXmlTextReader.GetValue(xmlTextReaderImpl);

            return resolver;
        }
    }
}
