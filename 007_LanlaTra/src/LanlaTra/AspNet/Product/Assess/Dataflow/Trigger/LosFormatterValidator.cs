/*
 * Decides whether a LosFormatter may be treated as safe for deserialization. It reads the
 * formatter's private _formatter field through reflection and passes the ObjectStateFormatter it
 * finds to an ObjectStateFormatterValidator. If that field cannot be found, or it holds null,
 * IsSafe returns false, so the call is treated as unsafe.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using NLog;
using System;
using System.Reflection;
using System.Web.UI;

namespace LanlaTra.AspNet.Product.Assess.Dataflow.Trigger
{
    public class LosFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly ObjectStateFormatterValidator _objectStateFormatterValidator = new ObjectStateFormatterValidator();
        private readonly Func<LosFormatter, ObjectStateFormatter> _getObjectStateFormatterValidator;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(LosFormatterValidator));

        /// <summary>
        /// Reflection runs once per validator; the field type is checked so that the cast inside
        /// the getter cannot fail.
        /// </summary>
        public LosFormatterValidator()
        {
            var losFormatterType = typeof(LosFormatter);
            var fieldInfo = losFormatterType.GetField("_formatter", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo != null && fieldInfo.FieldType == typeof(ObjectStateFormatter))
            {
                _getObjectStateFormatterValidator = formatter => (ObjectStateFormatter)fieldInfo.GetValue(formatter);
            }
            else
            {
                // The getter delegate stays null in this branch, which makes every later IsSafe
                // call return false.
                Logger.Warn($"Type {nameof(LosFormatter)} does not contain a non-public field called '_formatter'. " +
                            "This may introduce false positives.");
            }
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(LosFormatter).IsAssignableFrom(thisObjectType);
        }

        /// <summary>
        /// The cast throws for objects that are not LosFormatter, so CanValidate is expected to
        /// have accepted the type first.
        /// </summary>
        public override bool IsSafe(object thisObject)
        {
            var thisObjectCasted = (LosFormatter)thisObject;

            var objectStateFormatter = _getObjectStateFormatterValidator?.Invoke(thisObjectCasted);
            return objectStateFormatter != null &&
                _objectStateFormatterValidator.IsSafe(objectStateFormatter);
        }
    }
}
