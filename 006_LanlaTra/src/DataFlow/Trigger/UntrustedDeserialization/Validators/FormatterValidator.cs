using System;
using System.Runtime.Serialization;

namespace LanlaTra.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// This validator namely validates the following <see cref="IFormatter"/>s; BinaryFormatter, SoapFormatter, and LosFormatter.
    /// It will continue triggering if they are using their default global binders, or default non-constructed instance binder.
    /// </summary>
    public class FormatterValidator : SimpleUntrustedDeserializationValidator
    {
        /// <summary>
        /// Any IFormatter implementation is accepted, not only the three named formatters.
        /// </summary>
        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(IFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            // A formatter with any binder set is judged safe, whatever that binder allows.
            return ((IFormatter)thisObject).Binder != null;
        }
    }
}
