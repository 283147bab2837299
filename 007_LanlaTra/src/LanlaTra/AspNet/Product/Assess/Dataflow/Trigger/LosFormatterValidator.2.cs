/*
 * Judges a LosFormatter by reading its non-public _formatter field through reflection and passing
 * the ObjectStateFormatter it holds to ObjectStateFormatterValidator.
 */
using System;
using System.Reflection;
using System.Web.UI;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using Logger = DalteNo.Logs.NLogManager;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.DataFlow.Trigger {
    public class LosFormatterValidator : SimpleUntrustedDeserializationValidator {
        static readonly ILogger Log = Logger.CreateLogger("LosFormatterValidator");

        readonly ObjectStateFormatterValidator _objectStateFormatterValidator = new();
        readonly Func<LosFormatter, ObjectStateFormatter> _getObjectStateFormatterValidator;

        public LosFormatterValidator() {
            // The field is looked up once, in the constructor. If it is missing or has another
            // type, the accessor stays null, and from then on IsSafe returns false for every
            // instance.
            var pageFieldInfo = typeof(LosFormatter).GetField("_formatter", BindingFlags.NonPublic | BindingFlags.Instance);
            if (pageFieldInfo != null && pageFieldInfo.FieldType == typeof(ObjectStateFormatter)) {
                _getObjectStateFormatterValidator = (formatter) => (ObjectStateFormatter) pageFieldInfo.GetValue(formatter);
                return;
            }

            Log.Warn(
                "Type LosFormatter does not contain a non-public field called '_formatter'. This may introduce false positives.");
        }

        public override bool CanValidate(Type thisObjectType) {
            return typeof(LosFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject) {
            var input = (LosFormatter) thisObject;
            // A null field value leads to the same false result as a missing accessor.
            var formatter = _getObjectStateFormatterValidator?.Invoke(input);
            return formatter != null && _objectStateFormatterValidator.IsSafe(formatter);
        }
    }
}
