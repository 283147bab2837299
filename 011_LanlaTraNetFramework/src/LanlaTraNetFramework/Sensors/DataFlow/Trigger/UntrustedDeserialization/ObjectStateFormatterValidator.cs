/*
 * Checks by reflection whether an ObjectStateFormatter works on protected view state. The
 * constructor builds accessors once for the formatter's page and MAC key fields and for the page's
 * encrypted-view-state flag. Each missing or differently typed member is logged, and its accessor
 * is left null. AreValidationsConfirmed then judges by the attached page when there is one, or
 * otherwise by whether a MAC key is present.
 */
using DalteNo.Utilities;
using System;
using System.Reflection;
using System.Web.UI;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization
{
    public class ObjectStateFormatterValidator
    {
        /// <summary>
        /// Each accessor may be null when its member was not found, so callers must invoke it
        /// null-conditionally.
        /// </summary>
        private readonly Func<ObjectStateFormatter, Page> _getPage;
        private readonly Func<ObjectStateFormatter, byte[]> _getMacKeyBytes;
        private readonly Func<Page, bool> _getContainsEncryptedViewState;
        private readonly Func<Page, bool> _getEnableViewStateMac;

        public ObjectStateFormatterValidator()
        {
            Type formatterType = typeof(ObjectStateFormatter);
            Type pageType = typeof(Page);

            FieldInfo pageFieldInfo = formatterType.GetField("_page", BindingFlags.NonPublic | BindingFlags.Instance);
            if (pageFieldInfo?.FieldType == pageType)
            {
                _getPage = (formatter) => (Page)pageFieldInfo.GetValue(formatter);
            }
            else
            {
                Logging.LogWarning($"Type {typeof(ObjectStateFormatter).Name} does not contain a non-public field called '_page'. This may introduce false positives.");
            }

            FieldInfo macKeyBytesFieldInfo = formatterType.GetField("_macKeyBytes", BindingFlags.NonPublic | BindingFlags.Instance);
            if (macKeyBytesFieldInfo?.FieldType == typeof(byte[]))
            {
                _getMacKeyBytes = (formatter) => (byte[])macKeyBytesFieldInfo.GetValue(formatter);
            }
            else
            {
                Logging.LogWarning($"Type {typeof(ObjectStateFormatter).Name} does not contain a non-public field called '_macKeyBytes'. This may introduce false positives.");
            }

            // GetGetMethod(true) is needed because the property is non-public. The open-instance
            // delegate built from it takes the Page as its argument.
            MethodInfo propertyGetMethod = pageType.GetProperty("ContainsEncryptedViewState", BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true);
            if (propertyGetMethod?.ReturnType == typeof(bool))
            {
                _getContainsEncryptedViewState = (Func<Page, bool>)Delegate.CreateDelegate(typeof(Func<Page, bool>), propertyGetMethod);
            }
            else
            {
                Logging.LogWarning($"Type {typeof(Page).Name} does not contain a non-public property called 'ContainsEncryptedViewState'. This may introduce false positives.");
            }

            // EnableViewStateMac is public, so a plain lambda is enough and this accessor is never
            // null.
            _getEnableViewStateMac = (page) => page.EnableViewStateMac;
        }

        public bool AreValidationsConfirmed(ObjectStateFormatter formatter)
        {
            Page page = _getPage?.Invoke(formatter);
            if (page != null)
            {
                // A missing accessor counts as false, so the page is judged only on what could be
                // read. Example: MAC disabled but encrypted view state present gives true.
                bool containsEncryptedViewState = _getContainsEncryptedViewState?.Invoke(page) ?? false;
                bool enableViewStateMac = _getEnableViewStateMac?.Invoke(page) ?? false;

                return enableViewStateMac || containsEncryptedViewState;
            }

            // _page is null if the formatter is initialized with a key
            return _getMacKeyBytes?.Invoke(formatter) != null;
        }
    }
}
