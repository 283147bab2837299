/*
 * Decides whether an ObjectStateFormatter is covered by view-state validation.
 * UntrustedDeserializationTriggerEvaluator uses the answer to suppress a report. The constructor
 * resolves the non-public _page and _macKeyBytes fields and the Page.ContainsEncryptedViewState
 * getter by reflection, once per instance. Each accessor is stored only if the member exists with
 * the expected type; otherwise a warning is logged and that delegate stays null.
 * AreValidationsConfirmed reads the page through these accessors when one is available and falls
 * back to the MAC key otherwise.
 */
using System;
using System.Reflection;
using DalteNo.Utilities;
using System.Web.UI;

namespace LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization {
    public class ObjectStateFormatterValidator {
        /// <summary>
        /// Each of the reflection-based delegates is null when its member was not found or had an
        /// unexpected type.
        /// </summary>
        private readonly Func<ObjectStateFormatter, Page> _getPage;
        private readonly Func<ObjectStateFormatter, byte[]> _getMacKeyBytes;
        private readonly Func<Page, bool> _getContainsEncryptedViewState;
        private readonly Func<Page, bool> _getEnableViewStateMac;

        public ObjectStateFormatterValidator() {
            var stateFormatterType = typeof(ObjectStateFormatter);
            var pageType = typeof(Page);
            
            // Non-public instance members only; static or public members with these names are not
            // matched.
            const BindingFlags privateFieldFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            
            var pageFieldInfo = stateFormatterType.GetField("_page", privateFieldFlags);
            // The field type is checked here so that the cast inside the lambda cannot fail.
            if (pageFieldInfo != null && pageFieldInfo.FieldType == pageType) {
                _getPage = formatter => (Page) pageFieldInfo.GetValue(formatter);
            } else {
                Logging.LogWarning(
                    "Type ObjectStateFormatter does not contain a non-public field called '_page'. " +
                    "This may introduce false positives."
                );
            }
            
            var macKeyBytesFieldInfo = stateFormatterType.GetField("_macKeyBytes", privateFieldFlags);
            if (macKeyBytesFieldInfo != null && macKeyBytesFieldInfo.FieldType == typeof(byte[])) {
                _getMacKeyBytes = formatter => (byte[]) macKeyBytesFieldInfo.GetValue(formatter);
            } else {
                Logging.LogWarning(
                    "Type ObjectStateFormatter does not contain a non-public field called '_macKeyBytes'. " +
                    "This may introduce false positives."
                );
            }

            // The property is looked up with the same non-public instance flags.
            // GetGetMethod(true) also returns a non-public getter, and the ?. yields null when the
            // property is absent.
            var containsEncryptedViewStatePropertyInfo = pageType.GetProperty(
                    "ContainsEncryptedViewState",
                    privateFieldFlags
                )?.GetGetMethod(true);
            if (containsEncryptedViewStatePropertyInfo != null && containsEncryptedViewStatePropertyInfo.ReturnType == typeof(bool)) {
                // CreateDelegate binds the instance getter as an open delegate, so the Page to
                // read is passed as the delegate's argument.
                _getContainsEncryptedViewState = (Func<Page, bool>) Delegate.CreateDelegate(
                    typeof(Func<Page, bool>),
                    containsEncryptedViewStatePropertyInfo
                );
            } else {
                Logging.LogWarning(
                    "Type Page does not contain a non-public property called 'ContainsEncryptedViewState'. " +
                    "This may introduce false positives."
                );
            }
            
            // EnableViewStateMac is public, so it is read directly, without reflection.
            _getEnableViewStateMac = page => page.EnableViewStateMac;
        }

        /// <summary>
        /// Validations can come in a few different ways. First, we check to see if we're inside a Page object. If we are,
        /// then we will also attempt to retrieve values from the Page object to tell us whether validations are enabled.
        /// If we're outside of a Page object we instead check to make sure a Mac Key is used to validate the data.
        /// </summary>
        public bool AreValidationsConfirmed(ObjectStateFormatter formatter) {
            // The page is null when the _page accessor is missing or the field holds null; either
            // case falls through to the MAC key test.
            var page = _getPage?.Invoke(formatter);
            if (page != null) {
                var containsEncryptedViewState = _getContainsEncryptedViewState?.Invoke(page) ?? false;
                var enableViewStateMac = _getEnableViewStateMac?.Invoke(page) ?? false;

                // Either flag is enough. For example, EnableViewStateMac false with
                // ContainsEncryptedViewState true returns true; a missing encrypted-state accessor
                // counts as false.
                return enableViewStateMac || containsEncryptedViewState;
            }

            // Any non-null key array counts as confirmed; its contents are not inspected. A
            // missing accessor gives false.
            return _getMacKeyBytes?.Invoke(formatter) != null;
        }
    }
}
