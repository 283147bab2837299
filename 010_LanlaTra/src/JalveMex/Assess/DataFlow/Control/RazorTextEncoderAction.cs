/*
 * Routes text encoder calls to a control action built for each encoder type from one callback
 * rule. Execute takes the runtime type of the called instance and caches a handler for it, so each
 * type is classified once. Types deriving from JavaScriptEncoder, HtmlEncoder or UrlEncoder get a
 * generated sanitizer control rule with the matching tag. All other types, and the named test and
 * null encoders, get an action that does nothing.
 */
using System;
using System.Collections.Concurrent;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Control;
using NLog;

namespace JalveMex.Assess.DataFlow.Control
{
    public class RazorTextEncoderAction : IDataFlowAction
    {
        private readonly ControlActionFactory _controlActionFactory;
        private readonly CallbackMethodRule _callbackRule;
        /// <summary>
        /// Holds one handler per concrete encoder type. A DoNothingAction is cached as well, so an
        /// unsupported type is not classified again.
        /// </summary>
        private readonly ConcurrentDictionary<Type, IDataFlowAction> _encoderHandlerCache = new ConcurrentDictionary<Type, IDataFlowAction>();

        public RazorTextEncoderAction(ControlActionFactory controlActionFactory,
            CallbackMethodRule callbackRule)
        {
            _controlActionFactory = controlActionFactory;
            _callbackRule = callbackRule;
        }

        public void Execute(ref DataFlowContext context)
        {
            // ThisObject must be non-null here, since it is the encoder instance whose method was
            // called.
            var encoderType = context.ThisObject.GetType();
            var encoderHandler = _encoderHandlerCache.GetOrAdd(encoderType, CreateHandlerForEncoderType);
            encoderHandler.Execute(ref context);
        }

        private IDataFlowAction CreateHandlerForEncoderType(Type encoderType)
        {
            string tag;
            // The checks run in order and the first matching family wins. IsSubclassOf is false
            // for the base class itself, so only derived types can match.
            if (encoderType.IsSubclassOf(typeof(System.Text.Encodings.Web.JavaScriptEncoder))
                && encoderType.Name != "JavaScriptTestEncoder")
            {
                tag = "JAVASCRIPT_ENCODED";
            }
            else if (encoderType.IsSubclassOf(typeof(System.Text.Encodings.Web.HtmlEncoder))
                     && encoderType.Name != "HtmlTestEncoder"
                     && encoderType.Name != "NullHtmlEncoder")
            {
                tag = "HTML_ENCODED";
            }
            else if (encoderType.IsSubclassOf(typeof(System.Text.Encodings.Web.UrlEncoder))
                     && encoderType.Name != "UrlTestEncoder")
            {
                tag = "URL_ENCODED";
            }
            else
            {
                tag = "UNTRUSTED";
            }

            if (tag == "UNTRUSTED")
            {
                return new DoNothingAction();
            }

            var rule = MakeControlRule(encoderType, tag);

            return _controlActionFactory.Create(rule);
        }

        private ControlRule MakeControlRule(Type encoderType, string tag)
        {
            // For example, a type Foo.MyHtml deriving from HtmlEncoder yields the rule name
            // RazorTextEncoders_HTML_ENCODED. Its callback signature has
            // System.Text.Encodings.Web.TextEncoder replaced by Foo.MyHtml, so the rule names the
            // concrete type. Target, sources and transform are copied from the callback rule.
            return new ControlRule("RazorTextEncoders_" + tag,
                new CommonRuleDetails(
                    _callbackRule.MethodSignature.Replace("System.Text.Encodings.Web.TextEncoder", encoderType.FullName),
                    true,
                    _callbackRule.Transform,
                    true,
                    _callbackRule.CopyReturn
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
