using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.TagCommands;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Control.AspNet
{
    /// <summary>
    /// This class specifically addresses ASP.NET CompareValidator
    /// controls. These controls do not have the ability to validate
    /// against all the user provided input given they may not have enough
    /// information to determine that some given value is effectively
    /// a direct match of user input. Instead they opt to validate against
    /// string representations of any given value. This is generally ok
    /// given a developer will present some input, e.g. a value entered
    /// by a user, and match that against a string representation of somepoint
    /// else's value. For string controls the input is still user provided
    /// and therefore validation against a string control is still considered
    /// using user provided input.
    ///
    /// An example of a CompareValidator used in an ASP.NET WebForm is the following:
    /// <code>
    /// ASP.NET WebForms Asp.NET Markup
    /// ---------------------------------------------------
    /// 
    /// Step 1: Define the validator markup
    /// 
    ///&lt;asp:CompareValidator id="myValidator"
    ///          ControlToValidate="MyControlToValidate"
    ///          ValueToCompare="MyValue"
    ///          Display="Dynamic"
    ///          ErrorMessage="error"
    ///          Type="String"
    ///          Operator="Equal"
    ///          runat="server" />
    /// 
    /// 
    /// Step 2: Define the validation target control
    /// 
    ///&lt;asp:TextBox id="MyControlToValidate"
    ///          Columns="20"
    ///          Text="MyValue"
    ///          runat="server" />
    /// </code>
    ///
    /// In this example the validator would validate against the string representation
    /// equality that is provided by the Validator's ValueToCompare property against
    /// the value provided by the TextBox control (any implementation of BaseCompareValidator).
    /// In this instance, the TextBox's value is considered user input.
    ///
    /// The rule looks something like:
    /// <c>
    ///   <![CDATA[
    ///   <!-- MethodSignature is externally defined primarily to limit the rule to explicit versions of the validator to prevent
    ///        our app from crashing for unexpected implementations of the BaseCompareValidator. All overrides of EvaluateIsValid are
    ///        prime candidates to implement the needed functionality to validate control input.
    ///        
    ///        Given the current implementation, only CompareValudator.EvaluateIsValid provides the needed functionality to validate
    ///        the data on the control being validated. All other overrides either wrap EvaluateIsValid or always return true.
    ///        -->
    ///   <DataFlow>
    ///     <Control action="control-aspvalidator" enableAppTagRule="true" enableAssessRule="true" rejectRule="true" matchMethodSignature="(System.Boolean)System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()">
    ///       <Signatures targetObject="thisobject" targetArguments="none"/>
    ///       <SanitizationList>
    ///         <Sanitizers>
    ///           <string>EncodeHtml</string>
    ///           <string>EncodeHtmlAttribute</string>
    ///           <string>EncodeScript</string>
    ///           <string>EncodeXml</string>
    ///           <string>EncodeXmlAttribute</string>
    ///         </Sanitizers>
    ///       </SanitizationList>
    ///     </Control>
    ///   </DataFlow>
    ///   ]]>
    /// </c>
    ///
    /// </summary>
    public class ControlAspValidator : IDataFlowAction
    {
        /// <summary>
        /// Records a validation event on the trace of user input that a string-typed compare
        /// validator checked. It always returns null.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ControlAspValidator));

        private readonly ControlRule                    _rule;
        private readonly bool                           _doesNotValidateStringType;
        private readonly ILoggingExtensions             _loggingExtensions;
        private readonly ITraceLookup                   _traceLookup;
        private readonly ITagCommand                    _tagCommand;
        private readonly IPropagationTraceBuilder       _traceBuilder;
        private readonly IAspNetValidatorReflector      _reflector;
        
        public ControlAspValidator(
            ControlRule rule,
            IAspNetValidatorReflector reflector,
            ITraceLookup traceLookup, 
            ITagCommand tagCommand,
            IPropagationTraceBuilder traceBuilder,
            ILoggingExtensions loggingExtensions)
        {
            _rule = rule;

            // This rule should only target the following control validators.
            // All other validator implementations should use a rule that is specific
            // to that validator's attributes and behavior.
            _doesNotValidateStringType =
                rule.MethodSignature == "System.Boolean System.Web.UI.WebControls.CompareValidator.EvaluateIsValid()";
            
            _reflector          = reflector;
            _traceBuilder       = traceBuilder;
            _loggingExtensions  = loggingExtensions;
            _traceLookup        = traceLookup;
            _tagCommand         = tagCommand;
        }

        public virtual string Evaluate(DataFlowContext context)
        {
            // The rule targets an instance method, so without an instance there is nothing to
            // reflect on.
            if (context.ThisObject == null)
            {
                Logger.Trace(() => "Validator this object is null.");
                return null;
            }
            
            // A failed reflection setup stays failed, so this rule quietly does nothing for the
            // rest of the AppDomain.
            if (!_reflector.Initialize(ref context))
                return null;
            
            // Only operate on control Validators that are explicitly
            // comparing String types. All other compare validator
            // types are considered to properly validate the input type.
            if (_doesNotValidateStringType)
            {
                var validationType = _reflector.GetTypeValue(ref context);

                // Other comparison types convert the input before comparing it, which this rule
                // treats as real validation, so there is nothing to record.
                if (validationType != "String")
                {
                    Logger.Trace(() =>
                        $"Control validator comparison type is not String. Type is '{validationType}'. Nothing to do.");
                    return null;
                }
            }
            
            // once this point has been reached we have to check to see
            // if the controlToValidate has a source taint value.
            // Currently we are going to do this by checking the target
            // control value against our collection of known taints.
            var details = _reflector.GetValidatedControlDetails(ref context);

            if (details == null)
                return null;
            
            // Checked only after the reflection work. Without an initialized agent, no trace store
            // is consulted.
            if (!TelrarioAgent.IsInitialized)
                return null;
            
            // trace lookup based on string target
            var targetTrace = _traceLookup.Lookup(details.ValidatedControlValue);
            
            if (targetTrace == null)
            {
                Logger.Trace(() => "No control value trace found.");
                return null;
            }
            
            // A default TrackingContext is passed because no tracking data comes with this call;
            // the trace is found by value lookup instead.
            var eventToAdd = _traceBuilder.CreateEvent(_rule, ref context, default(TrackingContext), _tagCommand);
            if (eventToAdd == null)
                return null;

            // non-thread safe add
            targetTrace.AddEvent(eventToAdd);
            _loggingExtensions.LogTrace(targetTrace);

            return null;
        }
    }
}
