/*
 * Decides whether an ObjectStateFormatter is protected against tampering by reading private
 * framework state through reflection set up once in the constructor. When the formatter carries a
 * Page, it counts as safe if that page has EnableViewStateMac on or reports encrypted view state.
 * Without a page it counts as safe only if a MAC key array is present. Each reflected member that
 * cannot be found leaves its getter null and logs a warning, and a null getter gives the unsafe
 * answer for that check.
 */
using System;
using System.Reflection;
using System.Web.UI;
using DalteNo.Logs;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using NLog;

namespace LanlaTra.AspNet.Assess.DataFlow.Trigger
{
    public class ObjectStateFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ObjectStateFormatterValidator");

        private readonly Func<ObjectStateFormatter, Page> _getPage;
        private readonly Func<ObjectStateFormatter, byte[]> _getMacKeyBytes;
        private readonly Func<Page, bool> _getContainsEncryptedViewState;
        private readonly Func<Page, bool> _getEnableViewStateMac;

        public ObjectStateFormatterValidator()
        {
            {
                var type = typeof(ObjectStateFormatter);
                var pageFieldInfo = type.GetField("_page", BindingFlags.Instance | BindingFlags.NonPublic);

                var pageType = typeof(Page);

                // The field type is checked as well as its presence, so the cast inside the getter
                // cannot fail on an unexpected layout.
                if (pageFieldInfo != null && pageFieldInfo.FieldType == pageType)
                {
                    _getPage = (formatter) => (Page)pageFieldInfo.GetValue(formatter);
                }
                else
                {
                    Logger.Warn("Type ObjectStateFormatter does not contain a non-public field called '_page'. This may introduce false positives.");
                }

                var macKeyBytesFieldInfo = type.GetField("_macKeyBytes", BindingFlags.Instance | BindingFlags.NonPublic);
                if (macKeyBytesFieldInfo != null && macKeyBytesFieldInfo.FieldType == typeof(byte[]))
                {
                    _getMacKeyBytes = (formatter) => (byte[])macKeyBytesFieldInfo.GetValue(formatter);
                }
                else
                {
                    Logger.Warn("Type ObjectStateFormatter does not contain a non-public field called '_macKeyBytes'. This may introduce false positives.");
                }

                // The property is non-public, so its getter is fetched with nonPublic set to true
                // and bound as an open-instance delegate, giving a direct call on any Page instead
                // of reflection on each check.
                var propertyInfo = pageType.GetProperty("ContainsEncryptedViewState", BindingFlags.Instance | BindingFlags.NonPublic);
                var encryptedViewStateProperty = propertyInfo?.GetGetMethod(true);
                if (encryptedViewStateProperty != null && encryptedViewStateProperty.ReturnType == typeof(bool))
                {
                    _getContainsEncryptedViewState = (Func<Page, bool>)Delegate.CreateDelegate(typeof(Func<Page, bool>), encryptedViewStateProperty, true);
                }
                else
                {
                    Logger.Warn("Type Page does not contain a non-public property called 'ContainsEncryptedViewState'. This may introduce false positives.");
                }

                // EnableViewStateMac is public, so a plain lambda suffices and this getter is
                // never null.
                _getEnableViewStateMac = (page) => page.EnableViewStateMac;
            }
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(ObjectStateFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            var objectStateFormatter = (ObjectStateFormatter)thisObject;

            // A null page arises either from a missing _page field or from a formatter that holds
            // no page; both fall back to the MAC key check.
            var page = _getPage?.Invoke(objectStateFormatter);
            if (page != null)
            {
                // A missing encrypted view state getter counts as false, leaving
                // EnableViewStateMac as the deciding flag.
                var containsEncryptedViewState = _getContainsEncryptedViewState?.Invoke(page) ?? false;
                return _getEnableViewStateMac?.Invoke(page) == true || containsEncryptedViewState;
            }

            // With no page, a null _macKeyBytes gives false and any non-null array gives true.
            return _getMacKeyBytes?.Invoke(objectStateFormatter) != null;
        }
    }
}
