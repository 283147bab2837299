using System;
using System.Reflection;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Sensors.DataFlow;

namespace EvraRel.DataFlow.Trigger
{
    /// <summary>
    /// Decides whether an XmlReaderSettings reached through the data pointer still allows external
    /// entities.
    /// </summary>
    public class XmlReaderSettingDtdDetector4 : IDtdAllowedDetector
    {
        private DataPointer target;

        // System.Reflection.FieldInfo for the field holding XmlResolver on XmlReaderSettings.
        private FieldInfo xmlResolverField;

        public XmlReaderSettingDtdDetector4(DataPointer target)
        {
            this.target = target;

            // Setup for the reflection to retrieve the XmlResolver. We don't expect a user
            // to have stored the XmlResolver in another object and then return it to get/set the
            // XmlReaderSetting XmlResolver, so this should be mostly reliable. If the name of the field changes
            // the field will not be found and the resolver check is skipped
            Type t = typeof(XmlReaderSettings);
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Null when the private field is absent, in which case the resolver check below is
            // skipped and only the DTD settings decide.
            xmlResolverField = t.GetField("xmlResolver", flags);
        }

        /// <summary>
        /// Returns true only when DTD processing is enabled and the resolver field, if found, holds
        /// a resolver; a missing or wrong-typed target counts as not allowed.
        /// </summary>
        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            var targetObject = context.GetSpecifiedObject(target);
            if (targetObject != null)
            {
                XmlReaderSettings readerSettings = targetObject as XmlReaderSettings;
                if (readerSettings == null)
                {
                    Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetector with non-null target but unable to cast to XmlReaderSettings");
                    return false;
                }

                // Check all the methods the disable or enable entity resolution
                if (readerSettings.ProhibitDtd ||
                    readerSettings.DtdProcessing == DtdProcessing.Ignore ||
                    readerSettings.DtdProcessing == DtdProcessing.Prohibit)
                {
                    return false;
                }
                else if (xmlResolverField != null && xmlResolverField.GetValue(readerSettings) == null)
                {
                    return false;
                }

                Logging.LogVerbose(() => "XmlReaderSettings do not disable external entities and xmlResolver is NOT null.");
                return true;
            }

            Logging.LogVerbose(() => "Error - XmlReaderSettingDtdDetector with null XmlReaderSettings");
            return false;
        }
    }
}
