using DalteNo;
using DalteNo.Logs;
using DalteNo.Utils;
using LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators;
using System;
using System.Reflection;
using System.Web.UI;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Validation strategy for <see cref="LosFormatter"/>.
    /// </summary>
    public class LosFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly Func<LosFormatter, ObjectStateFormatter> _formatterGetter;
        private readonly ObjectStateFormatterValidator _formatterValidator = new ObjectStateFormatterValidator();

        /// <summary>
        /// Ctor
        /// </summary>
        public LosFormatterValidator()
        {
            // The private field is looked up once, when the validator is built; its type must be
            // exactly ObjectStateFormatter, or no getter is set.
            var formatterProp = typeof(LosFormatter).GetField("_formatter", BindingFlags.Instance | BindingFlags.NonPublic);
            if (formatterProp != null && formatterProp.FieldType == typeof(ObjectStateFormatter))
            {
                _formatterGetter = losFormatter => (ObjectStateFormatter)formatterProp.GetValue(losFormatter);
                return;
            }

            Logging.LogWarning("Type LosFormatter does not contain a non-public field called '_formatter'. "
            + "This may introduce false positives.");
        }

        /// <summary>
        /// Returns true if the validator can validate the given type, false otherwise.
        /// </summary>
        /// <param name="thisObjectType">The type to check.</param>
        /// <returns>True if this class can validate <see cref="LosFormatter"/>. will be true for derived types as well.</returns>
        public override bool CanValidate(Type thisObjectType) => typeof(LosFormatter).IsAssignableFrom(thisObjectType);

        /// <summary>
        /// Returns true if the deserization of data using the given <see cref="LosFormatter"/> is safe, false otherwise.
        /// 
        /// Currently, data is determined to be safe if the underlying <see cref="ObjectStateFormatter"/>
        /// is found and is considered safe.
        /// </summary>
        /// <param name="thisObject">The <see cref="LosFormatter"/>.</param>
        /// <returns>True if the deserialization of data is safe, false otherwise.</returns>
        public override bool IsSafe(object thisObject)
        {
            var formatter = (LosFormatter)thisObject;
            // With no getter, or a null inner formatter, the result is unsafe.
            var objectStateFormatter = _formatterGetter?.Invoke(formatter);
            // The decision is passed on to the ObjectStateFormatter rules, so page MAC and
            // encryption settings apply here too.
            return objectStateFormatter != null && _formatterValidator.IsSafe(objectStateFormatter);
        }
    }
}
