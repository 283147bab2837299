/*
 * Holds two after-call handlers that feed request data to Protect. BodyParsingEventHandler picks
 * one object from the intercepted call according to its DataPointer: a parameter, the receiver or
 * the return value. It reflects that object into BodyParsingInput values and hands them to the
 * protect manager with the current request. FileUploadReturnsFileNameHandler treats a string
 * return value as an uploaded file name and reports it, unless the manager says to ignore the
 * event.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Model;
using NLog;

namespace LanlaTra.Protect.MethodEventHandlers
{
    /// <summary>
    /// Handles Protect rule events specific to body parsing
    /// </summary>
    public class BodyParsingEventHandler : IProtectAfterEventHandler
    {
        private readonly IProtectManager protectManager;
        /// <summary>
        /// This pointer is fixed for the handler's lifetime and decides which part of each call
        /// gets inspected.
        /// </summary>
        private readonly DataPointer source;
        private readonly IRequestContext requestContext;

        public BodyParsingEventHandler(IProtectManager protectManager, DataPointer source, IRequestContext requestContext)
        {
            this.protectManager = protectManager;
            this.source = source;
            this.requestContext = requestContext;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // This local shadows the DataPointer field of the same name.
            object source = GetSource(thisObject, parameters, retObject);
            if (source == null)
            {
                return;
            }

            Logging.LogVerbose(() => "Reflecting model object of type:" + source.GetType().Name);

            // A new reflector is made for each event. Nothing is kept between calls.
            TypeReflection typeReflection = new TypeReflection(false);
            List<BodyParsingInput> bodyParsingInputs = typeReflection.ProcessModelObject(source, false);
            // When reflection finds no inputs, the manager is not notified.
            if (bodyParsingInputs.Count <= 0)
            {
                return;
            }

            protectManager.OnBodyInputReceived(requestContext.Current, bodyParsingInputs);
        }

        public object GetSource(object thisObject, object[] paramArray, object retObject)
        {
            switch (source.Type)
            {
                case DataPointerType.Parameter:
                    // ParameterIndex has to lie within the call's argument array, or indexing
                    // throws.
                    return paramArray[source.ParameterIndex];
                case DataPointerType.ThisObject:
                    return thisObject;
                case DataPointerType.Return:
                    return retObject;
                default:
                    // Pointer types other than these three give null, and HandleEvent then returns
                    // without doing anything.
                    return null;
            }
        }
    }

    public class FileUploadReturnsFileNameHandler : IProtectAfterEventHandler
    {
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;

        public FileUploadReturnsFileNameHandler(IProtectManager protectManager, IRequestContext requestContext)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // The ignore check runs before the return value is looked at.
            if (_protectManager.ShouldIgnoreEvent())
            {
                return;
            }
            // A return value that is null or not a string becomes null here and is skipped.
            string fileName = retObject as string;
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }
            _protectManager.OnFileUploadResolved(_requestContext.Current, fileName);
        }
    }
}
