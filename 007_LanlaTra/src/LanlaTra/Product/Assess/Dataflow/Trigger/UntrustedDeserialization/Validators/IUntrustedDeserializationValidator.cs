/*
 * Validator contract: CanValidate selects by object type, and IsSafe judges an instance; because
 * the dataflow and tracking contexts are passed by ref, IsSafe may change them.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.Dataflow.Tracking;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators
{
    public interface IUntrustedDeserializationValidator
    {
        bool CanValidate(Type thisObjectType);
        bool IsSafe(object thisObject, ref DataflowContext context, ref TrackingContext tracking);
    }
}
