/*
 * Judges whether a LosFormatter deserialization call is protected by looking inside it. Reflection
 * on its private _formatter field is set up once in the constructor, and IsSafe hands the inner
 * ObjectStateFormatter to an ObjectStateFormatterValidator owned by this instance. If the field is
 * missing or holds null, the object is reported as not safe.
 */
using System;
using System.Reflection;
using System.Web.UI;
using DalteNo.Logs;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using NLog;

namespace LanlaTra.AspNet.Assess.DataFlow.Trigger
{
    public class LosFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly Func<LosFormatter, ObjectStateFormatter> _getObjectStateFormatterValidator;
        private readonly ObjectStateFormatterValidator _objectStateFormatterValidator = new ObjectStateFormatterValidator();

        private static readonly ILogger Logger = NLogManager.CreateLogger("LosFormatterValidator");

        public LosFormatterValidator()
        {
            var objectStateFormatterFieldInfo = typeof(LosFormatter).GetField("_formatter", BindingFlags.Instance | BindingFlags.NonPublic);
            if (objectStateFormatterFieldInfo != null && objectStateFormatterFieldInfo.FieldType == typeof(ObjectStateFormatter))
            {
                // The FieldInfo lookup happens once here and is captured by the lambda, so each
                // call only pays for GetValue.
                _getObjectStateFormatterValidator = (formatter) => (ObjectStateFormatter)objectStateFormatterFieldInfo.GetValue(formatter);
            }
            else
            {
                // The getter stays null, which makes every IsSafe call return false.
                Logger.Warn("Type LosFormatter does not contain a non-public field called '_formatter'. This may introduce false positives.");
            }
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(LosFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            // Expects an object for which CanValidate returned true; any other type makes the cast
            // throw.
            var losFormatter = (LosFormatter)thisObject;
            var objectStateFormatter = _getObjectStateFormatterValidator?.Invoke(losFormatter);
            return objectStateFormatter != null && _objectStateFormatterValidator.IsSafe(objectStateFormatter);
        }
    }
}
