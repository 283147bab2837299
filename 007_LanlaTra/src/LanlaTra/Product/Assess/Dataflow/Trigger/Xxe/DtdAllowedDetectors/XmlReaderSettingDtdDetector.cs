using DalteNo.Logs;
using LanlaTra.Instrumentation;
using NLog;
using System.Xml;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    /// <summary>
    /// Judges XXE from an XmlReaderSettings object that _target locates in the dataflow context.
    /// </summary>
    public class XmlReaderSettingDtdDetector : IDtdAllowedDetector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XmlReaderSettingDtdDetector));

        private readonly DataPointer _target;
        private readonly IXmlReaderSettingsDtdEvaluator _xmlReaderSettingsDtdEvaluator;

        public XmlReaderSettingDtdDetector(
            DataPointer target,
            IXmlReaderSettingsDtdEvaluator xmlReaderSettingsDtdEvaluator)
        {
            _target = target;
            _xmlReaderSettingsDtdEvaluator = xmlReaderSettingsDtdEvaluator;
        }

        public bool IsXxeAllowed(ref DataflowContext context)
        {
            object x = context.GetSpecifiedObject(_target);

            // this code is here for safety in cases where we cannot get the XmlReaderSettings
            if (x == null)
            {
                Logger.Trace(() => $"Error - {nameof(XmlReaderSettingDtdDetector)} with null XmlReaderSettings");
                
                return false;
            }

            // we should be able to cast - but this is still not safe
            if (!(x is XmlReaderSettings xmlReaderSettings))
            {
                Logger.Trace(() => $"Error - {nameof(XmlReaderSettingDtdDetector)} with non-null target but unable to cast to XmlReaderSettings");
                return false;
            }

            // All the rule logic lives in the shared evaluator, so this detector and
            // XmlDocDtdDetector agree on what makes settings vulnerable.
            if (_xmlReaderSettingsDtdEvaluator.IsVulnerableToXxe(xmlReaderSettings))
            {
                //  ProhibitDtd is disabled and resolver is there
                Logger.Trace(() => $"XmlReaderSettings do not disable external entities and xmlResolver is NOT null.");
                return true;
            }

            // IsVulnerable must be false
            return false;
        }
    }
}
