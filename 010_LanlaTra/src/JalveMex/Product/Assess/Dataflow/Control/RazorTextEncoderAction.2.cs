/*
 * Turns a generic text encoder callback into an encoder-specific sanitizer action, chosen by the
 * runtime type of the encoder instance. The first call for a type classifies it as JavaScript,
 * HTML or URL encoding and derives a control rule for it. ControlActionFactory then builds the
 * action, which is cached and reused for that type. Unrecognized or test encoders map to a shared
 * no-op action.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;

using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Control;

namespace JalveMex.Product.Assess.DataFlow.Control
{
    public class RazorTextEncoderAction : IDataFlowAction
    {
        private readonly ControlActionFactory _controlActionFactory;
        private readonly CallbackMethodRule _callbackRule;

        public RazorTextEncoderAction(ControlActionFactory controlActionFactory, CallbackMethodRule callbackRule)
        {
            _controlActionFactory = controlActionFactory;
            _callbackRule = callbackRule;
        }

        /// <summary>
        /// Per-type cache. GetOrAdd may run the factory more than once under concurrent first
        /// calls.
        /// </summary>
        private readonly ConcurrentDictionary<System.Type, IDataFlowAction> _encoderHandlerCache = new ConcurrentDictionary<System.Type, IDataFlowAction>();
        public void Execute(ref DataFlowContext context)
        {
            // A null ThisObject means there is no encoder to classify, so the call is ignored.
            var objectType = context.ThisObject?.GetType();
            if (objectType is null)
                return;

            _encoderHandlerCache.GetOrAdd(objectType, CreateHandlerForEncoderType).Execute(ref context);
        }

        private IDataFlowAction CreateHandlerForEncoderType(System.Type encoderType)
        {
            var eventTag = default(EventTag);

            // Checks run in order with the first match winning. Encoders with the listed test or
            // null names fall to Untrusted and therefore to the no-op.
            if (encoderType.IsSubclassOf(typeof(JavaScriptEncoder)) && encoderType.Name != "JavaScriptTestEncoder")
                eventTag = EventTag.JavascriptEncoded;
            else if (encoderType.IsSubclassOf(typeof(HtmlEncoder)) && encoderType.Name != "HtmlTestEncoder" && encoderType.Name != "NullHtmlEncoder")
                eventTag = EventTag.HtmlEncoded;
            else if (encoderType.IsSubclassOf(typeof(UrlEncoder)) && encoderType.Name != "UrlTestEncoder")
                eventTag = EventTag.UrlEncoded;
            else
                eventTag = EventTag.Untrusted;

            if (eventTag == EventTag.Untrusted)
                return DoNothingAction.Shared;

            var controlRule = MakeControlRule(encoderType, eventTag);
            // The shared factory builds the action, so, unlike the writer variant, no string copy
            // is made here.
            return _controlActionFactory.Create(controlRule);
        }

        private ControlRule MakeControlRule(System.Type encoderType, EventTag tag)
        {
            return new ControlRule(
                $"RazorTextEncoders_{tag}",
                new CommonRuleDetails(
                    _callbackRule.MethodSignature.Replace("System.Text.Encodings.Web.TextEncoder", encoderType.FullName),
                    true,
                    _callbackRule.Transform,
                    true,
                    _callbackRule.CopyReturn,
                    null,
                    null,
                    null
                ),
                new[] { tag },
                _callbackRule.Target,
                _callbackRule.Sources,
                TagCommand.CONTROL_SANITIZER,
                new StackDenylist(null)
            );
        }
    }
}
