/*
 * Judges whether an ObjectStateFormatter protects the data it deserializes. The constructor
 * resolves accessors once: for the formatter's non-public _page and _macKeyBytes fields, and for
 * the Page's non-public ContainsEncryptedViewState property. Each lookup that fails leaves its
 * accessor null and logs a warning. IsSafe prefers the page's settings when a page is attached and
 * otherwise falls back to whether a MAC key is present.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Script.Serialization;
using System.Web.UI;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    public class ObjectStateFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly Func<ObjectStateFormatter, Page> _pageGetter;
        private readonly Func<ObjectStateFormatter, byte[]> _macKeyGetter;
        private readonly Func<Page, bool> _containsEncryptedViewStateGetter;
        private readonly Func<Page, bool> _enableViewMacGetter;

        public ObjectStateFormatterValidator()
        {
            FieldInfo pageField = typeof(ObjectStateFormatter)
                 .GetField("_page", BindingFlags.Instance | BindingFlags.NonPublic);
            Type pageType = typeof(Page);
            if (pageField != null && pageField.FieldType == pageType)
            {
                // Only set when the field exists and is typed exactly as Page. Otherwise IsSafe
                // goes straight to the MAC key check.
                _pageGetter = (formatter => (Page) pageField.GetValue(formatter));
            }
            else
            {
                Logging.LogWarning("Type ObjectStateFormatter does not contain a non-public field called '_page'. This may introduce false positives.");
            }

            FieldInfo macKeyField = typeof(ObjectStateFormatter)
                .GetField("_macKeyBytes", BindingFlags.Instance | BindingFlags.NonPublic);
            if (macKeyField != null && macKeyField.FieldType == typeof(byte[]))
            {
                _macKeyGetter = (formatter => (byte[]) macKeyField.GetValue(formatter));
            }
            else
            {
                Logging.LogWarning("Type ObjectStateFormatter does not contain a non-public field called '_macKeyBytes'. This may introduce false positives.");
            }

            MethodInfo containsEncryptedViewStateMethod = pageType
                .GetProperty("ContainsEncryptedViewState", BindingFlags.Instance | BindingFlags.NonPublic)?
                .GetGetMethod(true);
            if (containsEncryptedViewStateMethod != null && containsEncryptedViewStateMethod.ReturnType == typeof(bool))
            {
                // Binding an instance getter to Func<Page, bool> makes an open delegate, so the
                // Page is passed as the first argument on each call.
                _containsEncryptedViewStateGetter = (Func<Page, bool>)
                    Delegate.CreateDelegate(typeof(Func<Page, bool>), containsEncryptedViewStateMethod);
            }
            else
            {
                Logging.LogWarning("Type Page does not contain a non-public property called 'ContainsEncryptedViewState'. This may introduce false positives.");
            }

            // EnableViewStateMac is public, so no reflection is needed and this getter is always
            // set.
            _enableViewMacGetter = page => page.EnableViewStateMac;
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(ObjectStateFormatter).IsAssignableFrom(thisObjectType);
        }

        public override bool IsSafe(object thisObject)
        {
            var formatter = (ObjectStateFormatter)thisObject;
            var page = _pageGetter?.Invoke(formatter);
            if (page != null)
            {
                var encryptionSafe = _containsEncryptedViewStateGetter?.Invoke(page) ?? false;
                var integrityCheckSafe = _enableViewMacGetter?.Invoke(page) ?? false;
                // Either protection is enough. For example, a page with EnableViewStateMac true
                // but no encrypted view state is safe, while one with both false is unsafe. A
                // missing encryption getter counts as false.
                return encryptionSafe || integrityCheckSafe;
            }

            var macKey = _macKeyGetter?.Invoke(formatter);
            // Without a page, any non-null key array counts as safe. A missing field leaves the
            // getter null, which gives null and so unsafe.
            return macKey != null;
        }
    }
}
