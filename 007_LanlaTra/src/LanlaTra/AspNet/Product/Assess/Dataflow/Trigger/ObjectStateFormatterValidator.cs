/*
 * Decides whether an ObjectStateFormatter may be treated as safe for deserialization. The
 * constructor builds accessors once, using reflection for the private fields _page and
 * _macKeyBytes and for the non-public Page.ContainsEncryptedViewState getter. It reads
 * EnableViewStateMac directly. Any member that cannot be found leaves its delegate null, and the
 * check that depends on it then counts as false, so the result leans towards unsafe.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using NLog;
using System;
using System.Reflection;
using System.Web.UI;

namespace LanlaTra.AspNet.Product.Assess.Dataflow.Trigger
{
    public class ObjectStateFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        /// <summary>
        /// Each accessor may be null after construction, so every use goes through a
        /// null-conditional invoke.
        /// </summary>
        private readonly Func<ObjectStateFormatter, Page> _getPage;
        private readonly Func<ObjectStateFormatter, byte[]> _getMacKeyBytes;
        private readonly Func<Page, bool> _getContainsEncryptedViewState;
        private readonly Func<Page, bool> _getEnableViewStateMac;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ObjectStateFormatterValidator));

        public ObjectStateFormatterValidator()
        {
            var objectStateFormatterType = typeof(ObjectStateFormatter);
            var pageFieldInfo = objectStateFormatterType.GetField("_page", BindingFlags.Instance | BindingFlags.NonPublic);
            // The field type is checked so that the cast inside the getter cannot fail.
            if (pageFieldInfo != null && pageFieldInfo.FieldType == typeof(Page))
            {
                _getPage = formatter => (Page)pageFieldInfo.GetValue(formatter);
            }
            else
            {
                Logger.Warn($"Type {nameof(ObjectStateFormatter)} does not contain a non-public field called '_page'. " +
                            "This may introduce false positives.");
            }

            var macKeyBytesFieldInfo = objectStateFormatterType.GetField("_macKeyBytes", BindingFlags.Instance | BindingFlags.NonPublic);
            if (macKeyBytesFieldInfo != null && macKeyBytesFieldInfo.FieldType == typeof(byte[]))
            {
                _getMacKeyBytes = formatter => (byte[])macKeyBytesFieldInfo.GetValue(formatter);
            }
            else
            {
                Logger.Warn($"Type {nameof(ObjectStateFormatter)} does not contain a non-public field called '_macKeyBytes'. " +
                            "This may introduce false positives.");
            }

            // GetGetMethod(true) also returns a non-public getter, which this property requires.
            var _ContainsEncryptedViewState = typeof(Page).GetProperty("ContainsEncryptedViewState",
                                                                       BindingFlags.NonPublic | BindingFlags.Instance)
                                                          ?.GetGetMethod(true);
            // The bool return type is checked before the method is bound to Func<Page, bool>,
            // because Delegate.CreateDelegate needs a matching signature.
            if (_ContainsEncryptedViewState != null && _ContainsEncryptedViewState.ReturnType == typeof(bool))
            {
                // The getter is bound as an open instance delegate, so the Page it runs on is
                // passed in as the first argument.
                _getContainsEncryptedViewState = (Func<Page, bool>)Delegate.CreateDelegate(typeof(Func<Page, bool>), _ContainsEncryptedViewState);
            }
            else
            {
                Logger.Warn($"Type {nameof(Page)} does not contain a non-public property called 'ContainsEncryptedViewState'. " +
                            "This may introduce false positives.");
            }

            // EnableViewStateMac is public, so no reflection is needed and this accessor is always
            // set.
            _getEnableViewStateMac = page => page.EnableViewStateMac;
        }

        public override bool CanValidate(Type thisObjectType)
        {
            return typeof(ObjectStateFormatter).IsAssignableFrom(thisObjectType);
        }

        /// <summary>
        /// When a page is attached, its view state settings decide the result; without one, only
        /// the formatter's own MAC key is consulted.
        /// </summary>
        public override bool IsSafe(object thisObject)
        {
            var thisObjectCasted = (ObjectStateFormatter)thisObject;

            var page = _getPage?.Invoke(thisObjectCasted);
            if (page != null)
            {
                // The comparison with true turns a missing delegate, and so a null result, into
                // false.
                var containsEncryptedViewState = _getContainsEncryptedViewState?.Invoke(page) == true;
                var enableViewStateMac = _getEnableViewStateMac?.Invoke(page) == true;
                // For example, MAC off with encrypted view state is safe, MAC on alone is safe,
                // and both off is unsafe.
                return enableViewStateMac || containsEncryptedViewState;
            }
            else
            {
                byte[] macKeyBytes = _getMacKeyBytes?.Invoke(thisObjectCasted);
                // Only the presence of the key array is tested, not its contents.
                return macKeyBytes != null;
            }
        }
    }
}
