/*
 * Decides whether a LosFormatter is safe by reading its private ObjectStateFormatter through
 * reflection and passing it to an ObjectStateFormatterValidator.
 */
using System;
using System.Reflection;
using System.Web.UI;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class LosFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly Func<LosFormatter, ObjectStateFormatter> _getter;
        private readonly ObjectStateFormatterValidator _objectStateFormatterValidator = new ObjectStateFormatterValidator();

        public LosFormatterValidator()
        {
            // The field lookup runs once per validator, and the getter is only built when the
            // field's type is exactly ObjectStateFormatter.
            var formatter = typeof(LosFormatter).GetField("_formatter", BindingFlags.Instance | BindingFlags.NonPublic);
            if (formatter != null && formatter.FieldType == typeof(ObjectStateFormatter))
            {
                _getter = l => (ObjectStateFormatter)formatter.GetValue(l);
            }
            else
            {
                Logging.LogWarning(
                    $"Type {nameof(LosFormatter)} does not contain a non-public field called '_formatter'. This may introduce false positives.");
            }
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(LosFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            // If the getter was never built, or the field holds null, format is null and the
            // formatter is reported unsafe.
            var format = _getter?.Invoke((LosFormatter)thisObject);

            if (format is null)
            {
                return false;
            }

            // The verdict comes from this validator's own ObjectStateFormatterValidator instance.
            return _objectStateFormatterValidator.IsSafe(format);
        }
    }
}
