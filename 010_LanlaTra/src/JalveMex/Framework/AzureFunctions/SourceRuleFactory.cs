using System;
using JalveMex.Product.Assess;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation.Policy;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Provides specialized source rules for Azure Functions
    /// <seealso cref="ISpecializedSourceRuleFactory"/>
    /// </summary>
    public class SourceRuleFactory : ISpecializedSourceRuleFactory
    {
        /// <summary>
        /// <inheritdoc cref="ISpecializedSourceRuleFactory.Create(string)"/>
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public SourceRule Create(string name)
        {
            // Any name other than the Azure Functions constant falls through to null, so callers
            // must treat null as "no specialized rule for this name".
            switch (name)
            {
                //Returns POSTed info as R
                case SourceRules.FunctionInvoker_InvokeAsync:
                    // The signature string must match the instrumented method exactly, generic
                    // parameters included. The rule taints the return object "R" (where the
                    // controller puts the message) and tags it as request body input.
                    return new SourceRule(
                        name,
                        new CommonRuleDetails("System.Threading.Tasks.Task<System.Object> Microsoft.Azure.WebJobs.Host.Executors.FunctionInvoker<T,U>.InvokeAsync(System.Object,System.Object[])", true),
                        Array.Empty<DalteNo.Policy.Dataflow.EventTag>(),
                        new StackDenylist(null),
                        DataPointer.CreateTarget("R"),
                        false,
                        InputOriginSourceType.BODY
                    );
                // Unknown, null or empty names all reach here.
                default:
                    return null;
            }
        }
    }
}
