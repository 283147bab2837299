/*
 * Treats a receiver that implements IFormatter as safe only when a serialization binder has been
 * assigned to it.
 */
using System;
using System.Runtime.Serialization;

namespace LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class FormatterValidator : SimpleUntrustedDeserializationValidator
    {
        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(IFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            // Any non-null binder counts as safe; what the binder allows is not inspected.
            return ((IFormatter)thisObject).Binder != null;
        }
    }
}
