/*
 * Judges a LosFormatter by the ObjectStateFormatter it wraps. The constructor looks up the
 * non-public _formatter field once. IsSafe reads that field from the instance and passes the
 * result to its own ObjectStateFormatterValidator.
 */
using System;
using System.Reflection;
using System.Web.UI;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class LosFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly Func<LosFormatter, ObjectStateFormatter> _objectStateFormatterGetter;
        /// <summary>
        /// This is a private instance, not the one injected into the factory, so its reflection
        /// lookups run again here.
        /// </summary>
        private readonly ObjectStateFormatterValidator _objectStateFormatterValidator = new ObjectStateFormatterValidator();

        public LosFormatterValidator()
        {
            var formatterField = typeof(LosFormatter).GetField("_formatter", BindingFlags.Instance | BindingFlags.NonPublic);
            if (formatterField != null && formatterField.FieldType == typeof(ObjectStateFormatter))
            {
                // The getter is only built when the field's declared type is exactly
                // ObjectStateFormatter, so the cast matches the field.
                _objectStateFormatterGetter = losFormatter => (ObjectStateFormatter) formatterField.GetValue(losFormatter);
            }
            else
            {
                Logging.LogWarning("Type LosFormatter does not contain a non-public field called '_formatter'. This may introduce false positives.");
            }
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(LosFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            var losFormatter = (LosFormatter)thisObject;
            var objectStateFormatter = _objectStateFormatterGetter?.Invoke(losFormatter);
            // A missing field (null getter) or a null inner formatter yields false, which means
            // unsafe.
            return objectStateFormatter != null && _objectStateFormatterValidator.IsSafe(objectStateFormatter);
        }
    }
}
