/*
 * Decides whether an XmlDocument in the call context could resolve external entities by reading
 * its private resolver state through reflection. The constructor looks up the resolver field and
 * the HasSetResolver property once; the field has a different name on .NET Core than on .NET
 * Framework. IsXxeAllowed returns false when there is no document, when a resolver was explicitly
 * set to null, or when none was set on .NET Core. When no resolver was set on .NET Framework, it
 * returns true only if the target framework is older than 4.5.2. Every other case returns true.
 */
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using System;
using System.Reflection;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow.Trigger.Xxe
{
    /// <summary>
    /// This detector will detect if XXE is allowed based on version of .NET Framework as well as
    /// on the XML document in context.
    /// </summary>
    public class XmlDocDtdDetector : IDtdAllowedDetector
    {
        private static readonly Version _452 = new Version(4, 5, 2);

        private readonly SensorsInitState _sensorInitState;
        private readonly PropertyInfo _xmlResolverIsSetProp;
        private readonly FieldInfo _xmlResolverField;
        /// <summary>
        /// This field is static, so every construction overwrites it with the current runtime
        /// check.
        /// </summary>
        private static bool _isNetCore;
        
        public XmlDocDtdDetector(SensorsInitState sensorInitState)
        {
            _isNetCore = RuntimeUtil.IsNetCore();
            _sensorInitState = sensorInitState;

            var type = typeof(System.Xml.XmlDocument);
            string fieldName = _isNetCore ? "_resolver" : "resolver";
            _xmlResolverField = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);

            _xmlResolverIsSetProp = type.GetProperty("HasSetResolver", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            var xmlDoc = context.ThisObject as System.Xml.XmlDocument;
            if (xmlDoc == null)
            {
                Logging.LogError("XXEonXmlDocLoad.Execute with null this object/null xmldoc (safe)");
                return false;
            }

            // If either reflection lookup came back null, the checks are skipped and the method
            // falls through to true.
            if (_xmlResolverIsSetProp != null && _xmlResolverField != null)
            {
                bool resolverIsSet = (bool)_xmlResolverIsSetProp.GetValue(xmlDoc, null);
                object xmlResolver = _xmlResolverField.GetValue(xmlDoc);
                // An explicitly set, non-null resolver falls through to true.
                if (resolverIsSet)
                {
                    if (xmlResolver == null)
                    {
                        Logging.LogVerbose("XXEonXmlDocLoad.Execute with null xmlResolver (safe)");
                        return false;
                    }
                }
                else
                {
                    if (_isNetCore)
                    {
                        // DTDs should not be an issue if resolver is not set,
                        // as it no longer defaults to UrlResolver, as it used to
                        // 
                        return false;
                    }
                    
                    // For example, a target framework of 4.5.1 compares below 4.5.2 and gives
                    // true, while 4.6 gives false.
                    return _sensorInitState.TargetFramework < _452;
                }
            }

            return true;
        }
    }
}
