/*
 * Reports whether the XmlReaderSettings at the target data pointer leave DTD processing open.
 */
using System.Xml;
using DalteNo.Policy.Dataflow;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.Xxe
{
    public class XmlReaderSettingDtdDetectorDefault : IDtdAllowedDetector
    {
        private readonly DataPointer target;

        public XmlReaderSettingDtdDetectorDefault(DataPointer target)
        {
            this.target = target;
        }

        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            var o = context.GetSpecifiedObject(target);
            // A missing target object is treated as allowing external entities.
            if (o is null)
            {
                return true;
            }

            switch (o)
            {
                case XmlReaderSettings xmlReaderSettings:
                    // ProhibitDtd set to true is the only case reported as not allowed for a real
                    // XmlReaderSettings.
                    if (xmlReaderSettings.ProhibitDtd)
                    {
                        return false;
                    }
                    break;
                // A target of any other type is logged and reported as not allowed.
                default:
                    Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetectorDefault with non-null target but unable to cast to XmlReaderSettings");
                    return false;
            }

            // Reached only when the settings have ProhibitDtd false.
            Logging.LogVerbose(() => "XmlReaderSettings do not disable external entities.");
            return true;
        }
    }
}
