/*
 * Reports whether the XmlReaderSettings found at a configured data pointer leaves DTD processing
 * allowed. A null object counts as allowed. An object of another type counts as not allowed and is
 * logged. Otherwise the result is the inverse of ProhibitDtd.
 */
using LanlaTra.DataFlow.Trigger.Xxe;
using DalteNo.Policy;
using LanlaTra.DataFlow;
using System.Xml;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.DataFlow.Trigger.Xxe {
    public class XmlReaderSettingDtdDetectorDefault : IDtdAllowedDetector {
        private readonly DataPointer _target;

        public XmlReaderSettingDtdDetectorDefault(DataPointer target) {
            _target = target;
        }

        public bool IsXxeAllowed(ref DataFlowContext context) {
            var targetObject = context.GetSpecifiedObject(_target);
            // Nothing at the pointer is treated as allowed, which is the opposite of the
            // wrong-type case below.
            if (targetObject == null) {
                return true;
            }

            if (!(targetObject is XmlReaderSettings xmlReaderSettings)) {
                Logging.LogVerbose("Error - XmlReaderSettingDtdDetectorDefault with non-null target but unable to cast to XmlReaderSettings");
                return false;
            }

            // This is the only settings property consulted; when it is false the detector logs and
            // returns true.
            if (xmlReaderSettings.ProhibitDtd) {
                return false;
            }

            Logging.LogVerbose("XmlReaderSettings do not disable external entities.");
            return true;
        }
    }
}
