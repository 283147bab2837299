using DalteNo.Logs;
using DalteNo.Utils;
using LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators;
using System;
using System.Reflection;
using System.Web.UI;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators
{
    /// <summary>
    /// Validation strategy for <see cref="ObjectStateFormatter"/>.
    /// </summary>
    public class ObjectStateFormatterValidator : SimpleUntrustedDeserializationValidator
    {
        private readonly Func<ObjectStateFormatter, Page> _pageGetter;
        private readonly Func<ObjectStateFormatter, byte[]> _macKeyBytesGetter;
        private readonly Func<Page, bool> _hasEncryptedViewState;
        private readonly Func<Page, bool> _viewStateMacGetter;

        /// <summary>
        /// Ctor
        /// </summary>
        public ObjectStateFormatterValidator()
        {
            var objFormatterType = typeof(ObjectStateFormatter);
            var pageType = typeof(Page);

            // Each private member is resolved on its own, so one missing member disables only the
            // check that depends on it.
            var pageProp = objFormatterType.GetField("_page", BindingFlags.Instance | BindingFlags.NonPublic);
            if (pageProp != null && pageProp.FieldType == pageType)
            {
                _pageGetter = formatter => (Page)pageProp.GetValue(formatter);
            }
            else
            {
                Logging.LogWarning("Type ObjectStateFormatter does not contain a non-public field called '_page'. "
                + "This may introduce false positives.");
            }


            var macKey = objFormatterType.GetField("_macKeyBytes", BindingFlags.Instance | BindingFlags.NonPublic);
            if (macKey != null && macKey.FieldType == typeof(byte[]))
            {
                _macKeyBytesGetter = formatter => (byte[])macKey.GetValue(formatter);
            }
            else
            {
                Logging.LogWarning("Type ObjectStateFormatter does not contain a non-public field called '_macKeyBytes'. "
                + "This may introduce false positives.");
            }

            // ContainsEncryptedViewState is non-public, so it is read through its non-public
            // getter, and only if that returns bool.
            var hasEncryptViewState = pageType.GetProperty
                ("ContainsEncryptedViewState", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetGetMethod(true);

            if (hasEncryptViewState != null && hasEncryptViewState.ReturnType == typeof(bool))
            {
                // A typed open-instance delegate over the getter avoids a reflection call for each
                // check.
                _hasEncryptedViewState = (Func<Page, bool>)Delegate
                    .CreateDelegate(typeof(Func<Page, bool>), hasEncryptViewState);
            }
            else
            {
                Logging.LogWarning("Type Page does not contain a non-public property called 'ContainsEncryptedViewState'. "
                + "This may introduce false positives.");
            }

            // EnableViewStateMac is public, so a plain lambda is enough and this getter is always
            // set.
            _viewStateMacGetter = page => page.EnableViewStateMac;
        }

        /// <summary>
        /// Returns true if the validator can validate the given type, false otherwise.
        /// </summary>
        /// <param name="thisObjectType">The type to check.</param>
        /// <returns>True if this class can validate <see cref="ObjectStateFormatter"/>. Will be true for derived types as well.</returns>
        public override bool CanValidate(Type thisObjectType) => typeof(ObjectStateFormatter).IsAssignableFrom(thisObjectType);

        /// <summary>
        /// Returns true if the deserization of data using the given <see cref="ObjectStateFormatter"/> is safe, false otherwise.
        /// 
        /// Currently, data is considered safe if the containing page has viewstate mac enabled
        /// or has encrypted viewstate. Without a containing page, data is considered safe
        /// if a mac key is assigned.
        /// </summary>
        /// <param name="thisObject">The <see cref="ObjectStateFormatter"/>.</param>
        /// <returns>True if the deserialization of data is safe, false otherwise.</returns>
        public override bool IsSafe(object thisObject)
        {
            var formatter = (ObjectStateFormatter)thisObject;
            var pageObj = _pageGetter?.Invoke(formatter);
            // When the formatter belongs to a page, only the page settings count and the MAC key
            // is not consulted.
            if (pageObj != null)
            {
                var hasEncryptedViewState = _hasEncryptedViewState?.Invoke(pageObj) ?? false;
                var viewStateMac = _viewStateMacGetter?.Invoke(pageObj) ?? false;

                // Either view-state MAC or encrypted view state is enough; a check whose getter is
                // missing counts as false.
                return viewStateMac || hasEncryptedViewState;
            }

            var macKey = _macKeyBytesGetter?.Invoke(formatter);
            // Without a page, any non-null key counts as safe, even an empty one; a missing getter
            // means unsafe.
            return macKey != null;
        }
    }
}
