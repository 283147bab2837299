/*
 * Turns an intercepted call's argument, target object or return value into body inputs for the
 * protection rules. HandleEvent uses GetSource to pick the object named by the DataPointer and
 * reflects its properties into BodyParsingInput entries with TypeReflection. It passes a non-empty
 * result to RaspManager.OnBodyInputReceived for the request's current context. A null object, or a
 * result with no properties, ends the call without notifying anything.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Plugins.Rasp;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Sensors.BodyParsing;
using System.Xml.Serialization;

namespace LanlaTra.Sensors.Rasp.Rules
{
    public class BodyParsingEventHandler : IRaspAfterEventHandler
    {
        private readonly DataPointer _source;
        private readonly IRequestContext _requestContext;

        public BodyParsingEventHandler(DataPointer source, IRequestContext requestContext)
        {
            this._source = source;
            this._requestContext = requestContext;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            object source = GetSource(thisObject, parameters, retObject);
            if (source == null)
            {
                return;
            }
            Logging.LogVerbose("Reflecting model object of type:{0}", source.GetType().Name);
            TypeReflection typeReflection = new TypeReflection(false);
            List<BodyParsingInput> modelObjectProperties = typeReflection.ProcessModelObject(source, false);
            if (modelObjectProperties.Count > 0) // check for no properties found
            {
                RaspManager.Instance.OnBodyInputReceived(_requestContext.Current, modelObjectProperties);
            }
        }

        /// <summary>
        /// PARAMETER reads the argument array at the configured index. Any pointer type other than
        /// the three handled returns null, which HandleEvent treats as nothing to inspect.
        /// </summary>
        public object GetSource(object thisObject, object[] paramArray, object retObject)
        {
            switch (_source.Type)
            {
                case DataPointerType.PARAMETER:
                    return paramArray[_source.ParameterIndex];
                case DataPointerType.THIS:
                    return thisObject;
                case DataPointerType.RETURN_VALUE:
                    return retObject;
            }
            return null;
        }
    }
}
