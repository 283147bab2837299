/*
 * After an instrumented method runs, this handler picks one object, chosen by the configured data
 * pointer: an argument, the receiver, or the return value. It reflects that object into structured
 * inputs and hands them, with the current request, to the protect manager, so a model object's
 * contents count as request body input. A null source ends handling with nothing reported.
 */
using System;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Protect.StructuredDataParsing;
using NLog;

namespace LanlaTra.Protect.MethodEventHandlers
{
    public class BodyParsingEventHandler : IProtectAfterEventHandler
    {
        private readonly IProtectManager _protectManager;

        private readonly DataPointer _source;

        private readonly IRequestContext _requestContext;

        private readonly IStructuredDataInputParser _parseHelper;

        public BodyParsingEventHandler(
            IProtectManager protectManager,
            DataPointer source,
            IRequestContext requestContext,
            IStructuredDataInputParser parseHelper)
        {
            _protectManager = protectManager;
            _source         = source;
            _requestContext = requestContext;
            _parseHelper    = parseHelper;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            var modelObject = GetSource(thisObject, parameters, retObject);

            if (modelObject == null)
            {
                return;
            }

            Logger.Trace(() => "HandleEvent: Reflecting model object of type: " + modelObject.GetType().Name);

            // ToList forces the parser's results to be enumerated here, so the manager receives a
            // finished list.
            var inputs = _parseHelper.ParseModelObject(modelObject, true).ToList();

            _protectManager.OnBodyInputReceived(_requestContext.Current, inputs);
        }

        public object GetSource(object thisObject, object[] paramArray, object retObject)
        {
            switch (_source.Type)
            {
                case DataPointerType.Parameter:
                    // ParameterIndex must lie within the argument array passed in.
                    return paramArray[_source.ParameterIndex];
                case DataPointerType.ThisObject:
                    return thisObject;
                case DataPointerType.Return:
                    return retObject;
            }

            // Any other pointer type yields null, which HandleEvent treats as nothing to parse.
            return null;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger("BodyParsingEventHandler");
    }
}
