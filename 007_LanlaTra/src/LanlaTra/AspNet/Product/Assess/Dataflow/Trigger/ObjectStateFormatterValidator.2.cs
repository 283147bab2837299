/*
 * Decides whether an ObjectStateFormatter can be treated as safe for deserialization by reading
 * its private state through reflection. The constructor builds the accessors once: the formatter's
 * _page and _macKeyBytes fields and Page's non-public ContainsEncryptedViewState getter. Any
 * accessor it cannot find stays null and a warning is logged. IsSafe then checks the page's
 * ViewState settings when a page is reachable, and otherwise falls back to whether the formatter
 * holds MAC key bytes.
 */
using System;
using System.Reflection;
using System.Web.UI;
using LanlaTra.Product.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;

namespace LanlaTra.AspNet.Product.Assess.DataFlow.Trigger
{
    public class ObjectStateFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger("ObjectStateFormatterValidator");
        
        private readonly Func<ObjectStateFormatter, Page> _getPage;

        private readonly Func<Page, bool> _getContainsEncryptedViewState;

        private readonly Func<Page, bool> _getEnableViewStateMac;

        private readonly Func<ObjectStateFormatter, byte[]> _getMacKeyBytes;
        
        public ObjectStateFormatterValidator()
        {
            var type = typeof(ObjectStateFormatter);
            var pageFieldInfo = type.GetField("_page", BindingFlags.NonPublic | BindingFlags.Instance);
            // The field-type check guarantees that the cast inside the lambda cannot fail at call
            // time.
            if (pageFieldInfo != null && pageFieldInfo.FieldType == typeof(Page))
            {
                _getPage = formatter => (Page)pageFieldInfo.GetValue(formatter);
            }
            else
            {
                Logger.Warn("Type ObjectStateFormatter does not contain a non-public field called '_page'. This may introduce false positives.");
            }

            var macKeyBytesFieldInfo = type.GetField("_macKeyBytes", BindingFlags.NonPublic | BindingFlags.Instance);
            if (macKeyBytesFieldInfo != null && macKeyBytesFieldInfo.FieldType == typeof(byte[]))
            {
                _getMacKeyBytes = formatter => (byte[])macKeyBytesFieldInfo.GetValue(formatter);
            }
            else
            {
                Logger.Warn("Type ObjectStateFormatter does not contain a non-public field called '_macKeyBytes'. This may introduce false positives.");
            }

            var getContainsEncryptedViewStateMethodInfo = typeof(Page)
                .GetProperty("ContainsEncryptedViewState", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetGetMethod(true);
            if (getContainsEncryptedViewStateMethodInfo != null && getContainsEncryptedViewStateMethodInfo.ReturnType == typeof(bool))
            {
                // The getter is bound as an open-instance delegate, so the Page to read is passed
                // as its single argument and each call avoids MethodInfo.Invoke.
                _getContainsEncryptedViewState = (Func<Page, bool>)Delegate.CreateDelegate(typeof(Func<Page, bool>), getContainsEncryptedViewStateMethodInfo);
            }
            else
            {
                Logger.Warn("Type Page does not contain a non-public property called 'ContainsEncryptedViewState'. This may introduce false positives.");
            }
            
            // EnableViewStateMac is public, so it is read directly with no reflection lookup.
            _getEnableViewStateMac = page => page.EnableViewStateMac;
        }

        /// <summary>
        /// Matches ObjectStateFormatter and any type derived from it.
        /// </summary>
        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(ObjectStateFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            // Callers must check CanValidate first; any other type throws InvalidCastException
            // here.
            var objectStateFormatter = (ObjectStateFormatter)thisObject;

            // This is null both when the _page accessor was not found and when the formatter has
            // no page.
            var page = _getPage?.Invoke(objectStateFormatter);
            if (page != null)
            {
                // If the accessor is missing, the value counts as false rather than throwing.
                var containsEncryptedViewState = _getContainsEncryptedViewState != null && _getContainsEncryptedViewState.Invoke(page);
                var enableViewStateMac = _getEnableViewStateMac != null && _getEnableViewStateMac.Invoke(page);

                // If the page contains encrypted ViewState or has EnableViewStateMac set to true then
                // we might have encryption. However, this still can be erroneous because we don't check
                // _macKeyBytes
                return enableViewStateMac | containsEncryptedViewState;
            }

            // With no page, the formatter is safe only if it holds a MAC key array. For example, a
            // missing _macKeyBytes accessor or a null field value gives false.
            return _getMacKeyBytes != null && _getMacKeyBytes(objectStateFormatter) != null;
        }
    }
}
