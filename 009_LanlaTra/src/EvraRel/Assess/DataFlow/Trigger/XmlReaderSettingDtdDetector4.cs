using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Sensors.DataFlow;
using NLog;
using System.Reflection;
using System.Xml;

namespace EvraRel.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Decides whether the XmlReaderSettings reached by the data pointer would let a reader resolve
    /// external entities. It returns true only when every safe setting is absent.
    /// </summary>
    public class XmlReaderSettingDtdDetector4 : IDtdAllowedDetector
    {
        private readonly DataPointer executionObjectDataPointer;
        private readonly FieldInfo xmlResolverFieldInfo;

        public XmlReaderSettingDtdDetector4(DataPointer target)
        {
            this.executionObjectDataPointer = target;
            // Reads the non-public field by name. If the framework has no such field the lookup
            // yields null and the resolver check is skipped, which leaves the result at
            // vulnerable.
            xmlResolverFieldInfo = typeof(XmlReaderSettings).GetField("xmlResolver", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            object executionObject = context.GetSpecifiedObject(executionObjectDataPointer);
            // A missing or wrong-typed object is reported as not vulnerable, so no finding is
            // raised when the settings cannot be inspected.
            if (executionObject == null)
            {
                LogMessageGenerator logMessageGenerator = () => "Error - XmlReaderSettingDtdDetector with null XmlReaderSettings";
                Logging.LogVerbose(logMessageGenerator);
                return false;
            }

            if (!(executionObject is XmlReaderSettings xmlReaderSettings))
            {
                LogMessageGenerator logGenerator = () => "Error - XmlReaderSettingDtdDetector with non-null target but unable to cast to XmlReaderSettings";
                Logging.LogVerbose(logGenerator);
                return false;
            }

            if (xmlReaderSettings.ProhibitDtd)
            {
                // SAFE: "XmlReaderSettings prohibit DTD"
                return false;
            }

            if(xmlReaderSettings.DtdProcessing == DtdProcessing.Ignore ||
                xmlReaderSettings.DtdProcessing == DtdProcessing.Prohibit)
            {
                // SAFE: "XmlReaderSettings DTD Processing is set to a safe value."
                return false;
            }

            // Ignore and Prohibit have already returned above, so this point is reached only when
            // DTDs are processed. A null resolver still means external entities cannot be fetched.
            if (xmlResolverFieldInfo != null)
            {
                // For .NET, if xmlResolver is null *and* external entities are prohibited, the document is safe.
                // Alternately, if external entities are not disallowed, and xmlResolver is null, the app takes
                // responsibility for defending against XXE

                // xmlResolver is set to null any time external entities are disabled
                if (xmlResolverFieldInfo.GetValue(xmlReaderSettings) == null)
                {
                    return false;
                }
            }

            // VULNERABLE: "XmlReaderSettings do not disable external entities and xmlResolver is NOT null."
            LogMessageGenerator generator = () => "XmlReaderSettings do not disable external entities and xmlResolver is NOT null.";
            Logging.LogVerbose(generator);
            return true;
        }
    }
}
