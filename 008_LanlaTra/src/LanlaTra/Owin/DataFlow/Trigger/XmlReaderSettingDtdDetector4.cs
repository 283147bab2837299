/*
 * Decides whether an XmlReaderSettings value found in a hooked call still permits external entity
 * processing. The pointer given at construction locates the settings in the call's context. The
 * private xmlResolver field is looked up once by reflection and then read on each check.
 */
namespace LanlaTra.Owin.DataFlow.Trigger
{
    using System.Xml;
    using Common.Policy.Dataflow;
    using Sensors.DataFlow;
    using Sensors.DataFlow.Trigger.Xxe;
    using System.Reflection;

    using Common.Logs;

    public class XmlReaderSettingDtdDetector4 : IDtdAllowedDetector
    {
        private DataPointer otherwiseTarget;
        private FieldInfo XmlResolverField;

        public XmlReaderSettingDtdDetector4(DataPointer target)
        {
            this.otherwiseTarget = target;
            var type = typeof(XmlReaderSettings);

            var fieldFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            XmlResolverField = type.GetField("xmlResolver", fieldFlags);
        }

        /// <summary>
        /// Returns true only when the object is an XmlReaderSettings, ProhibitDtd is false, and
        /// DtdProcessing is neither Ignore nor Prohibit, which leaves Parse. The resolver field
        /// must also be either missing or non-null. A null or wrongly typed object is logged and
        /// gives false.
        /// </summary>
        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            var obj = context.GetSpecifiedObject(this.otherwiseTarget);
            if (obj is XmlReaderSettings settings)
            {
                if (settings.ProhibitDtd)
                {
                    return false;
                }

                if (settings.DtdProcessing == DtdProcessing.Ignore ||
                    settings.DtdProcessing == DtdProcessing.Prohibit)
                {
                    return false;
                }

                // If reflection did not find the field, the resolver test is skipped and the
                // settings count as allowing XXE.
                if (XmlResolverField != null)
                {
                    if (XmlResolverField.GetValue(settings) == null)
                    {
                        return false;
                    }
                }

                Logging.LogVerbose(() => "XmlReaderSettings do not disable external entities and xmlResolver is NOT null.");
            }
            else
            {
                if (obj == null)
                {
                    Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetector with null XmlReaderSettings");
                }
                else
                {
                    Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetector with non-null target but unable to cast to XmlReaderSettings");
                }

                return false;
            }

            return true;
        }
    }
}
