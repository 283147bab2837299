using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.DataFlow.Trigger.Xxe;
using System.Xml;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.Xxe
{
    /// <summary>
    /// Determines if a given xmlreadersettings object is vulnerable to an attack
    /// </summary>
    public class XmlReaderSettingDtdDetectorDefault : IDtdAllowedDetector
    {
        private readonly DataPointer _target;

        /// <summary>
        /// Constructor with necessary injections
        /// </summary>
        /// <param name="target"></param>
        public XmlReaderSettingDtdDetectorDefault(DataPointer target)
        {
            _target = target;
        }

        /// <summary>
        /// isXXEAllowed will look for an XmlReaderSettings class
        /// It will return true if DTD and Entity parsing is allowed
        /// (false / disabled is preferred)
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            var reader = context.GetSpecifiedObject(_target);

            // A null target is reported as allowing XXE, while a non-null object of the wrong type
            // is reported as not allowing it.
            if (reader == null)
                return true;

            // The check is by cast, so subclasses of XmlReaderSettings are handled the same way.
            if (!(reader is XmlReaderSettings readerSettings))
            {
                Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetectorDefault with non-null target but unable to cast to XmlReaderSettings");
                return false;
            }

            if (readerSettings.ProhibitDtd)
                return false;

            // Only ProhibitDtd is consulted; any other setting reaches this point and counts as
            // allowing entities.
            Logging.LogVerbose(() => "XmlReaderSettings do not disable external entities.");
            return true;
        }
    }
}
