/*
 * Decides whether an ObjectStateFormatter about to deserialize data is protected, for the
 * untrusted-deserialization check. The constructor builds delegates over non-public framework
 * members by reflection; any member that cannot be found leaves its delegate null and logs a
 * warning. IsSafe first uses the formatter's owning Page: the formatter is safe if view-state MAC
 * is enabled or the view state is encrypted. Without a page, it is safe only if the formatter
 * holds MAC key bytes.
 */
using System;
using System.Reflection;
using System.Web.UI;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Untrusted deserialization validator for ObjectStateFormatter
    /// </summary>
    public class ObjectStateFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        /// <summary>
        /// Each delegate may be null when its member was not found; IsSafe treats a null delegate
        /// as a missing page, missing key or false flag.
        /// </summary>
        private readonly Func<ObjectStateFormatter, Page> potentialPageFunc;
        private readonly Func<ObjectStateFormatter, byte[]> macKeyBytesFunc;
        private readonly Func<Page, bool> containsEncryptedViewStateFunc;
        private readonly Func<Page, bool> enableViewStateMacFunc;

        /// <summary>
        /// Constructor
        /// </summary>
        public ObjectStateFormatterValidator() : base()
        {
            Type objectStateFormatterType = typeof(ObjectStateFormatter);

            FieldInfo potentialPageField = objectStateFormatterType.GetField("_page", BindingFlags.NonPublic | BindingFlags.Instance);

            if (potentialPageField != null && potentialPageField.FieldType == typeof(Page))
            {
                // The closure keeps the FieldInfo, so every call reads the field through
                // reflection.
                potentialPageFunc = (objectStateFormatter) => (Page)potentialPageField.GetValue(objectStateFormatter);
            }
            else
            {
                Logging.LogWarning("Type ObjectStateFormatter does not contain a non-public field called '_page'. This may introduce false positives.");
            }

            Type pageType = typeof(Page);

            FieldInfo macKeyBytesField = objectStateFormatterType.GetField("_macKeyBytes", BindingFlags.NonPublic | BindingFlags.Instance);

            // The type check rejects a field with the same name but a different type, so the
            // byte[] cast in the delegate cannot fail.
            if (macKeyBytesField != null && macKeyBytesField.FieldType == typeof(byte[]))
            {
                macKeyBytesFunc = (objectStateFormatter) => (byte[])macKeyBytesField.GetValue(objectStateFormatter);
            }
            else
            {
                Logging.LogWarning("Type ObjectStateFormatter does not contain a non-public field called '_macKeyBytes'. This may introduce false positives.");
            }

            PropertyInfo containsEncryptedViewStateProp = pageType.GetProperty("ContainsEncryptedViewState", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo containsEncryptedViewStateMethod = containsEncryptedViewStateProp == null ? null : containsEncryptedViewStateProp.GetGetMethod(true);

            if (containsEncryptedViewStateMethod != null && containsEncryptedViewStateMethod.ReturnType == typeof(bool))
            {
                // An open-instance delegate: the Page argument becomes the getter's instance, so
                // the non-public getter is called directly without reflection on each call.
                containsEncryptedViewStateFunc = (Func<Page, bool>)Delegate.CreateDelegate(typeof(Func<Page, bool>), containsEncryptedViewStateMethod);
            }
            else
            {
                Logging.LogWarning("Type Page does not contain a non-public property called 'ContainsEncryptedViewState'. This may introduce false positives.");
            }

            // EnableViewStateMac is public, so this delegate is always set and needs no lookup.
            enableViewStateMacFunc = (page) => page.EnableViewStateMac;
        }

        /// <inheritdoc />
        public override bool CanValidate(Type thisObjectType)
        {
            // Subclasses of ObjectStateFormatter are accepted as well.
            return typeof(ObjectStateFormatter).IsAssignableFrom(thisObjectType);
        }

        /// <inheritdoc />
        public override bool IsSafe(object thisObject)
        {
            // The cast relies on CanValidate having accepted the type; any other object throws
            // InvalidCastException.
            ObjectStateFormatter objectStateFormatter = (ObjectStateFormatter)thisObject;

            Page page = this.potentialPageFunc == null ? null : this.potentialPageFunc(objectStateFormatter);
            if (page != null)
            {
                // A missing getter counts as not encrypted.
                bool containsEncryptedViewState = this.containsEncryptedViewStateFunc == null ? false : this.containsEncryptedViewStateFunc(page);
                bool enableViewStateMac = this.enableViewStateMacFunc == null ? false : this.enableViewStateMacFunc(page);

                // With a page, either protection is enough: MAC off but encrypted view state gives
                // true, while both off gives false even if MAC key bytes exist.
                return enableViewStateMac || containsEncryptedViewState;
            }

            // Without a page, any non-null key array, even an empty one, counts as safe; a missing
            // field gives null and therefore false.
            byte[] macKeyBytes = this.macKeyBytesFunc == null ? null : this.macKeyBytesFunc(objectStateFormatter);
            return macKeyBytes != null;
        }
    }
}
