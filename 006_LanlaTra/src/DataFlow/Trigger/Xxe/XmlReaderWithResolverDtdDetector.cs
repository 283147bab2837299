using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using System;
using System.Reflection;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow.Trigger.Xxe
{
    /// <summary>
    /// This detector that will determine if XXE is allowed based on inspecting the XmlReader itself
    /// and determining if a resolver has actually been set or not.
    /// </summary>
    public class XmlReaderWithResolverDtdDetector : IDtdAllowedDetector
    {
        private static readonly Version _452 = new Version(4, 5, 2);

        private readonly DataPointer _target;
        private readonly SensorsInitState _sensorInitState;

        // XmlTextReaderImpl is nested within XmlTextReader, and there's 
        // no other way to get access without actually copying the class,
        // so we'll just use reflection here.
        // 
        private readonly FieldInfo _xmlImplField;
        /// <summary>
        /// This field is looked up on XmlTextReaderImpl, whose field name differs between .NET Core
        /// and .NET Framework. It is null when the lookup fails, and then the detector always
        /// returns false.
        /// </summary>
        private readonly FieldInfo _xmlResolverPropertyForXmlTextReader;
        private static bool _isNetCore;

        public XmlReaderWithResolverDtdDetector(DataPointer target, SensorsInitState sensorInitState)
        {
            _isNetCore = RuntimeUtil.IsNetCore();
            
            _target = target;
            _sensorInitState = sensorInitState;

            var textReaderType = typeof(System.Xml.XmlTextReader);
            _xmlImplField = textReaderType.GetField("impl", BindingFlags.Instance | BindingFlags.NonPublic);

            //namespace System.Xml; assembly system.xml
            var textReaderImplType = textReaderType.Assembly.GetType("System.Xml.XmlTextReaderImpl");
            if (textReaderImplType != null)
            {
                string fieldName = _isNetCore ? "_xmlResolver" : "xmlResolver";
                _xmlResolverPropertyForXmlTextReader = textReaderImplType.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                if (_xmlResolverPropertyForXmlTextReader == null)
                {
                    Logging.LogError("Failed to find 'xmlResolver' field on 'System.Xml.XmlTextReaderImpl' type.");
                }
            }
            else
            {
                Logging.LogError("Failed to find 'System.Xml.XmlTextReaderImpl' type.");
            }
        }

        /// <summary>
        /// Only XmlTextReader arguments are inspected; other reader types and null arguments always
        /// report not allowed.
        /// </summary>
        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            var argObject = context.GetSpecifiedObject(_target);
            if (argObject == null)
            {
                return false;
            }

            if (_xmlImplField != null && _xmlResolverPropertyForXmlTextReader != null)
            {
                var argObjectTextReader = argObject as System.Xml.XmlTextReader;
                if (argObjectTextReader != null)
                {
                    var textReaderImpl = _xmlImplField.GetValue(argObjectTextReader);
                    return DoesXmlTextReaderImplHaveResolver(textReaderImpl);
                }
            }
            return false;
        }

        private bool DoesXmlTextReaderImplHaveResolver(object textReaderImpl)
        {
            if (textReaderImpl != null)
            {
                var resolverObj = _xmlResolverPropertyForXmlTextReader.GetValue(textReaderImpl);
                // Any non-null resolver is treated as able to resolve external entities.
                if (resolverObj != null)
                {
                    return true;
                }

                if (_isNetCore)
                {
                    // In .NET Core, a default resolver is always set, it won't give us any good data about
                    // whether it is actually safe or not
                    // 
                    return false;
                }
                else
                {
                    // A null resolver on .NET Framework means not allowed unless the target
                    // framework is below 4.5.2.
                    return _sensorInitState.TargetFramework < _452;
                }
            }

            return false;
        }
    }
}
