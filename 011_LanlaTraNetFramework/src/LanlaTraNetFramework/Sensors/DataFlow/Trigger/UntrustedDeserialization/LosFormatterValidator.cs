/*
 * Decides whether a LosFormatter is protected by passing the ObjectStateFormatter it wraps to
 * ObjectStateFormatterValidator. The wrapped instance is read from a non-public field that
 * reflection finds once, in the constructor. If that field is absent or has another type, a
 * warning is logged and every check returns false.
 */
using DalteNo.Utilities;
using System;
using System.Reflection;
using System.Web.UI;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization
{
    public class LosFormatterValidator
    {
        private readonly Func<LosFormatter, ObjectStateFormatter> _getObjectStateFormatterValidator;
        private readonly ObjectStateFormatterValidator _objectStateFormatterValidator = new ObjectStateFormatterValidator();

        public LosFormatterValidator()
        {
            Type formatterType = typeof(LosFormatter);

            FieldInfo pageFieldInfo = formatterType.GetField("_formatter", BindingFlags.NonPublic | BindingFlags.Instance);
            if (pageFieldInfo?.FieldType == typeof(ObjectStateFormatter))
            {
                _getObjectStateFormatterValidator = (formatter) => (ObjectStateFormatter)pageFieldInfo.GetValue(formatter);
            }
            else
            {
                Logging.LogWarning($"Type {typeof(LosFormatter).Name} does not contain a non-public field called '_formatter'. This may introduce false positives.");
            }
        }

        public bool AreValidationsConfirmed(LosFormatter formatter)
        {
            // With no accessor, or a null inner formatter, the result is false, so the
            // deserialization is treated as unconfirmed.
            ObjectStateFormatter objectStateFormatter = _getObjectStateFormatterValidator?.Invoke(formatter);
            return objectStateFormatter != null && _objectStateFormatterValidator.AreValidationsConfirmed(objectStateFormatter);
        }
    }
}
