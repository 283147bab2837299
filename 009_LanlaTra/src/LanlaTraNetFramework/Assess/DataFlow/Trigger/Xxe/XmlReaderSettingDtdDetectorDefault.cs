/*
 * Decides whether an XmlReaderSettings object, found through a data pointer, leaves DTD processing
 * allowed. It returns true when XXE should be treated as possible.
 */
using System.Xml;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Sensors.DataFlow;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Perf;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.Xxe
{
    public class XmlReaderSettingDtdDetectorDefault : IDtdAllowedDetector
    {
        private readonly DataPointer _target;

        public XmlReaderSettingDtdDetectorDefault(DataPointer target)
        {
            _target = target;
        }

        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            // Resolves the object the pointer names, either 'this' or a parameter, from the
            // current call's context.
            var target = context.GetSpecifiedObject(_target);
            
            if (target != null)
            {
                if (target is XmlReaderSettings xmlReaderSettings)
                {
                    if (xmlReaderSettings.ProhibitDtd)
                    {
                        return false;
                    }

                    Logging.LogVerbose(() => $"XmlReaderSettings do not disable external entities.");
                }
                else
                {
                    Logging.LogVerbose(() => 
                        $"Error - XmlReaderSettingDtdDetectorDefault with non-null target but unable to cast to XmlReaderSettings");
                    return false;
                }
            }

            // Reached for a null target or for settings that don't prohibit DTDs, so both count as
            // allowed. A target that is not XmlReaderSettings returns false above instead.
            return true;
        }
    }
}
