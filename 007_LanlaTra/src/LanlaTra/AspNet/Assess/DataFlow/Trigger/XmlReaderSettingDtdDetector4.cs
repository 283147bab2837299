using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml;
using DalteNo.Logs;

namespace LanlaTra.AspNet.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Reports whether XmlReaderSettings would still let a reader resolve external entities.
    /// </summary>
    public class XmlReaderSettingDtdDetector4 : IDtdAllowedDetector
    {
        private readonly DataPointer _target;
        private readonly FieldInfo _xmlResolverField;

        public XmlReaderSettingDtdDetector4(DataPointer target)
        {
            _target = target;
            var type = typeof(XmlReaderSettings);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // The private resolver field is read directly; if this runtime lacks it, the
            // null-resolver check is skipped and only the DTD settings decide.
            _xmlResolverField = type.GetField("xmlResolver", flags);
        }

        public bool IsXxeAllowed(ref DataflowContext context)
        {
            var obj = context.GetSpecifiedObject(_target);

            // A missing or wrong-typed target is treated as not vulnerable so the check never
            // throws.
            if (obj == null)
            {
                Logging.LogVerbose(() => $"Error - XmlReaderSettingDtdDetector with null XmlReaderSettings");
                return false;
            }

            if (!(obj is XmlReaderSettings xmlReaderSettings))
            {
                Logging.LogVerbose(() => $"Error - XmlReaderSettingDtdDetector with non-null target but unable to cast to XmlReaderSettings");
                return false;
            }

            // Obsolete flag, still honoured because setting it prohibits DTDs.
            if (xmlReaderSettings.ProhibitDtd)
            {
                return false;
            }

            // https://docs.microsoft.com/en-us/dotnet/standard/data/xml/understanding-xml-processing-models-read-and-write
            //  Disabled - {This causes an exception to be thrown if any document processing instruction is encountered. In this case, the client application must catch and handle the exception. The document processing instruction is not parsed.}, don't care
            //  Prohibit - {This causes an exception to be thrown if any document type definition (DTD) processing instructions are encountered. In this case, the client application must catch and handle the exception. The DTD is not processed.}, don't care
            if (xmlReaderSettings.DtdProcessing == DtdProcessing.Ignore || xmlReaderSettings.DtdProcessing == DtdProcessing.Prohibit)
            {
                return false;
            }

            // Without a resolver external entities cannot be fetched, even with DTD parsing on.
            if (_xmlResolverField != null && _xmlResolverField.GetValue(xmlReaderSettings) == null)
            {
                return false;
            }

            Logging.LogVerbose(() => $"XmlReaderSettings do not disable external entities and xmlResolver is NOT null.");

            // Reached only when DTDs are parsed and a resolver is set or unknown.
            return true;
        }
    }
}
