/*
 * Handles a text encoder call that writes to a writer. For each encoder runtime type it builds a
 * propagator that tags the target as JavaScript-, HTML- or URL-encoded. The first call for a type
 * classifies it, derives a control rule from the callback rule with that type's name in the method
 * signature, and caches the resulting action for later calls. Unrecognized encoders get a shared
 * no-op action. Trace creation is wrapped so the trace lands on a copy of the string target, and
 * that copy is stored in the context metadata.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using DalteNo.Policy.Dataflow;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Propagation;
using LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using JalveMex.Product.Assess.DataFlow.Control;

namespace JalveMex.Product.Assess.DataFlow.Control
{
    public class RazorTextEncodeToWriterAction : IDataFlowAction
    {
        private readonly CallbackMethodRule _callbackRule;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IPropagationTraceBuilder _traceBuilder;

        public RazorTextEncodeToWriterAction(CallbackMethodRule callbackRule, IThreadDataContainer threadDataContainer, IPropagationTraceBuilder traceBuilder)
        {
            _callbackRule = callbackRule;
            _threadDataContainer = threadDataContainer;
            _traceBuilder = traceBuilder;
        }

        /// <summary>
        /// Keyed by encoder runtime type. Under concurrent first calls GetOrAdd may run the factory
        /// more than once, but only one result is kept.
        /// </summary>
        private readonly ConcurrentDictionary<System.Type, IDataFlowAction> _encoderHandlerCache = new ConcurrentDictionary<System.Type, IDataFlowAction>();
        public void Execute(ref DataFlowContext context)
        {
            // Classification needs the instance, so a null ThisObject ends the call with no
            // propagation.
            var objectType = context.ThisObject?.GetType();
            if (objectType is null)
                return;

            _encoderHandlerCache.GetOrAdd(objectType, CreateHandlerForEncoderType).Execute(ref context);
        }

        private IDataFlowAction CreateHandlerForEncoderType(System.Type encoderType)
        {
            var eventTag = default(EventTag);

            // Checks run in order and the first match wins. The named test encoders and
            // NullHtmlEncoder are excluded, so they count as not encoding. IsSubclassOf is false
            // for the base type itself.
            if (encoderType.IsSubclassOf(typeof(JavaScriptEncoder)) && encoderType.Name != "JavaScriptTestEncoder")
                eventTag = EventTag.JavascriptEncoded;
            else if (encoderType.IsSubclassOf(typeof(HtmlEncoder)) && encoderType.Name != "HtmlTestEncoder" && encoderType.Name != "NullHtmlEncoder")
                eventTag = EventTag.HtmlEncoded;
            else if (encoderType.IsSubclassOf(typeof(UrlEncoder)) && encoderType.Name != "UrlTestEncoder")
                eventTag = EventTag.UrlEncoded;
            else
                eventTag = EventTag.Untrusted;

            // Here Untrusted only marks that no encoding was recognized, and such types map to the
            // shared no-op.
            if (eventTag == EventTag.Untrusted)
                return DoNothingAction.Shared;

            var controlRule = MakeControlRule(encoderType, eventTag);
            // Sources, target and tags all come from the derived rule, so the sanitizer tag
            // follows the encoder kind.
            var actionFactory = new SanitizerTagCommand(controlRule.Sources, controlRule.Target, controlRule.Tags);

            return new PropagatorAction(
                controlRule: controlRule,
                selectTargetDelegate: RuleActionMapUtil.BuildSelectTargetFunction(controlRule.Target),
                preLookupCondition: new IgnoreNullTargetCondition(),
                traceLookup: new NormalTraceLookup(_threadDataContainer),
                preCreationCondition: new EventLimitReached(),
                creator: new CopyStringTargetTraceCreator(new NormalTraceCreator(controlRule, actionFactory, _traceBuilder)),
                preUpdateCondition: new AlwaysUpdatePrecondition(),
                traceMapUpdater: new SinglePropagatorTraceMapUpdater(_threadDataContainer),
                threadDataContainer: _threadDataContainer
            );
        }

        private ControlRule MakeControlRule(System.Type encoderType, EventTag tag)
        {
            return new ControlRule(
                $"RazorTextEncodeToWriter_{tag}",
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
