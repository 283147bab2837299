using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.StructuredDataParsing;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using NLog;
using System;
using System.Linq;
using LogManager = DalteNo.Logs.NLogManager;

namespace JalveMex.Product.Protect
{
    /// <summary>
    /// Receives the results of the model binding
    /// </summary>
    public class SetModelBindingResultHandler : IMethodEnter
    {
        private static readonly ILogger Logger = LogManager.CreateLogger(nameof(SetModelBindingResultHandler));
        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IStructuredDataInputParser _parseHelper;

        /// <summary>
        /// given class loader for injection
        /// </summary>
        /// <param name="protectManager">Protect manager instance (for injection)</param>
        /// <param name="threadDataContainer">Thread Data Container instance (for injection)</param>
        /// <returns>Instance containing captured method state</returns>
        public SetModelBindingResultHandler(IProtectManager protectManager, IThreadDataContainer threadDataContainer, IStructuredDataInputParser parseHelper)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
            _parseHelper = parseHelper;
        }

        /// <summary>
        /// Enter node processing
        /// </summary>
        /// <param name="context"></param>
        public void Enter(ref DataflowContext context)
        {
            // The cast below throws for anything that is not a ModelBindingResult; the catch turns
            // that into a silent skip.
            ModelBindingResult modelBindingResult;

            // The first parameter in the method arguments is the ModelBindingResult object
            try
            {
                // Skip if we don't have any parameters
                if (context.ParamArray.Length == 0)
                {
                    return;
                }

                var modelBindingResultObject = context.ParamArray[0];

                if (modelBindingResultObject == null)
                {
                    return;
                }

                // Skip any generic objects
                modelBindingResult = (ModelBindingResult)modelBindingResultObject;
            }
            catch (Exception e)
            {
                // We're assessing framework code - if anything goes wrong, just skip this data entry
                Logger.Trace($"Failed to obtain {nameof(ModelBindingResult)}. Exception: {e}");
                return;
            }

            // IsModelSet will be false if all model bindings were unsuccessful (ala, Model == null)
            if (!modelBindingResult.IsModelSet) return;

            // Model is the usable object
            var model = modelBindingResult.Model;

            // This really shouldn't be null when the above things work
            // But be careful anyway
            if (model == null) return;

            // Try to get the default binding context
            if (!(context.ThisObject is DefaultModelBindingContext modelBindingContext) 
                || !modelBindingContext.IsTopLevelObject 
                || (modelBindingContext.BindingSource != null 
                    && !modelBindingContext.BindingSource.IsFromRequest))
            {
                // Only top-level models bound from the request go on: nested property binding and
                // non-request sources such as services are dropped. A null BindingSource still
                // counts as request input.
                return;
            }

            // Use the BindingSource to determine where the Input Type came from
            var inputType = DetermineInputType(modelBindingContext.BindingSource);

            // The ModelBindingContext contains the parameter name from the Controller Action method signature
            //     that holds this type of model
            // Try and get the parameter name
            // If no parameter name, just use "input"
            var parameterName = DetermineParameterName(modelBindingContext.ModelMetadata);
            // The model type and the source are traced before parsing, so a failed parse can be
            // matched to its input.
            Logger.Trace(() => $"Reflecting model object of type:{model.GetType().Name} with input type:{inputType} from parameter name:'{parameterName}'");

            // Materialized with ToList so the parse runs once, before the protect manager
            // enumerates the parts.
            var bodyInputParts = _parseHelper.ParseModelObject(model, inputType, parameterName, true).ToList();
            // ThreadData may be null here; ProtectInfo.Create receives it as is.
            _protectManager.OnBodyInputsReceived(ProtectInfo.Create(_threadDataContainer.ThreadData), bodyInputParts);
        }

        /// <summary>
        /// Given the binding source for the Parameter, return the appropriate UserInputType
        /// </summary>
        /// <param name="bindingSource">The Binding source for the Controller Action parameter</param>
        /// <returns>UserInputType</returns>
        private UserInputType DetermineInputType(BindingSource bindingSource)
        {
            // With no binding source the empty name falls through to BODY.
            var displayName = bindingSource is null ? "" : bindingSource.DisplayName;
            switch (displayName)
            {
                // Matching is on the BindingSource display text, so a source with any other name,
                // including custom ones, counts as body input.
                case "Header":
                    return UserInputType.HEADER;
                case "Path":
                case "Form":
                case "Query":
                    // Path, form and query values are all reported as plain parameter values, the
                    // same as the fields passed in by the form handler.
                    return UserInputType.PARAMETER_VALUE;
                default:
                    return UserInputType.BODY;
            }
        }

        /// <summary>
        /// Figure out the parameter name from the binding context
        /// Our return value (object model) is the Action parameter - because this is binding
        /// So the ParameterName value is set by the model (thing eg customer)
        /// </summary>
        /// <param name="modelMetadata">Model metadata object as sent to the Bind method</param>
        /// <returns>Parameter name from the binding</returns>
        private string DetermineParameterName(ModelMetadata modelMetadata)
        {
            // Use the model metadata to trace this back to the parameter (simple name)
            var metadata = modelMetadata;
            // An unnamed model, such as a property-level binding, falls back to the fixed name
            // "input". For example, an action parameter "customer" yields "customer", and null
            // metadata yields "input".
            if (metadata != null && metadata.ParameterName != null)
            {
                return metadata.ParameterName;
            }

            // If no parameter, just use something
            return "input";
        }
    }
}
