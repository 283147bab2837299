/*
 * Decides whether an XmlReaderSettings object, fetched from the data-flow context through a
 * configured pointer, leaves a reader open to XML external entity expansion. The decision itself
 * comes from the injected evaluator. A null value or an object of another type gives false and a
 * verbose log message.
 */
using System.Xml;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.Xxe
{
    public class XmlReaderSettingDtdDetector : IDtdAllowedDetector
    {
        private readonly DataPointer _target;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

        public XmlReaderSettingDtdDetector(DataPointer target, IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            _target = target;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
        }

        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            // The context resolves the object that _target points to. The result may be null or of
            // any type.
            object nullChecker = context.GetSpecifiedObject(_target);

            // The loop body runs once, and every branch returns inside it.
            do
            {
                object target = nullChecker;
                if (target != null)
                {
                    if (target is XmlReaderSettings xmlReaderSettings)
                    {
                        // The result is true only when the evaluator reports the settings as
                        // vulnerable.
                        if (!_xmlReaderSettingsDtdEvaluator.IsVulnerableToXxe(xmlReaderSettings)) return false;
                        Logging.LogVerbose(() => "XmlReaderSettings do not disable external entities and xmlResolver is NOT null.");
                        return true;
                    }

                    // A non-null object of another type is treated as not allowing XXE.
                    Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetector with non-null target but unable to cast to XmlReaderSettings");
                    return false;
                }

                Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetector with null XmlReaderSettings");
                return false;
            } while (false);
        }
    }
}
