/*
 * Runs after an instrumented method returns and picks the argument, target object or return value
 * named by its data pointer. It then hands the parsed parts of that object to the protect manager
 * as body input. A null source ends the call without parsing or reporting.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.StructuredDataParsing;
using NLog;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    public class BodyParsingEventHandler : IProtectAfterEventHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("BodyParsingEventHandler");

        private readonly IProtectManager _protectManager;
        private readonly DataPointer _source;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IStructuredDataInputParser _parseHelper;

        public BodyParsingEventHandler(
            IProtectManager protectManager,
            DataPointer source,
            IThreadDataContainer threadDataContainer,
            IStructuredDataInputParser parseHelper)
        {
            _protectManager = protectManager;
            _source = source;
            _threadDataContainer = threadDataContainer;
            _parseHelper = parseHelper;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            var model = GetSource(thisObject, parameters, retObject);
            if (model == null)
            {
                return;
            }

            Logger.Trace(() => $"{nameof(HandleEvent)}: Reflecting model object of type: {model.GetType().Name}");

            // The parsed sequence is materialised into a list before the protect manager receives
            // it, so all parsing finishes inside this call.
            var inputParts = _parseHelper
                .ParseModelObject(model, UserInputType.BODY, "input", true).ToList();
            _protectManager.OnBodyInputsReceived(ProtectInfo.Create(_threadDataContainer.ThreadData), inputParts);
        }

        public object GetSource(object thisObject, object[] paramArray, object retObject)
        {
            // For a parameter pointer, the index must lie within paramArray; any other pointer
            // type yields null, which HandleEvent treats as nothing to report.
            return _source.Type switch
            {
                DataPointerType.Parameter => paramArray[_source.ParameterIndex],
                DataPointerType.ThisObject => thisObject,
                DataPointerType.Return => retObject,
                _ => null
            };
        }
    }
}
