/*
 * Reads, by reflection, the resolver held inside an XmlTextReader's internal implementation
 * object. The constructor looks up both private fields once, choosing the underscore-prefixed
 * names when isNetCore is true. It logs when the implementation type or its resolver field cannot
 * be found. GetResolver then reads the implementation object from the reader, and the resolver
 * from that object.
 */
using System.Reflection;
using System.Xml;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.Traits;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors
{
    public class XmlTextReaderReflector : IXmlTextReaderReflector
    {
        private readonly FieldInfo impl;
        private readonly FieldInfo xmlResolver;

        public XmlTextReaderReflector(bool isNetCore)
        {
            var readerType = typeof(XmlTextReader);

            // A missing impl field is not logged here, but it also makes GetResolver return null.
            impl = readerType.GetField(isNetCore ? "_impl" : "impl", BindingFlags.Instance | BindingFlags.NonPublic);

            // When this type is missing, xmlResolver stays null, so every GetResolver call returns
            // null.
            var implType = readerType.Assembly.GetType("System.Xml.XmlTextReaderImpl");
            var typeExists = !(implType == null);

            // ReSharper disable once PossibleNullReferenceException
            if (typeExists)
            {
                var privateFieldName = isNetCore ? "_xmlResolver" : "xmlResolver";

                xmlResolver = implType.GetField(privateFieldName, BindingFlags.NonPublic | BindingFlags.Instance);

                var thatField = !(xmlResolver == null);

                // ReSharper disable once ConvertIfToOrExpression
                if (!thatField)
                {
                    Logging.LogError($"Failed to find 'xmlResolver' field on 'System.Xml.XmlTextReaderImpl' type.");
                }
            }

            var noType = !typeExists;

            if (noType)
            {
                Logging.LogError($"Failed to find 'System.Xml.XmlTextReaderImpl' type.");
            }
        }

        public object GetResolver(XmlTextReader xmlTextReader)
        {
            var field = impl == null;
            var noResolver = xmlResolver == null;

            // A null result means either that a field was not found or that the reader holds no
            // resolver; callers cannot tell these apart.
            if (field || noResolver)
            {
                return null;
            }

            var result = impl.GetValue(xmlTextReader);

            // This skips the resolver read when the reader's implementation field is unset,
            // because reading an instance field from a null target throws.
            if (result != null)
            {
                return xmlResolver.GetValue(result);
            }

            return null;
        }
    }
}
