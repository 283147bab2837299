/*
 * Reads ProcessStartInfo.ArgumentList through reflection and caches the looked-up property after
 * the first successful lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    public class ProcessStartInfoHelper : IProcessStartInfoHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProcessStartInfoHelper");

        /// <summary>
        /// Stays null when the property is missing, so the lookup is retried on every call.
        /// </summary>
        private PropertyInfo _argumentListGetter;

        public ICollection<string> GetArgumentList(ProcessStartInfo processStartInfo)
        {
            if (_argumentListGetter == null)
            {
                try
                {
                    _argumentListGetter = typeof(ProcessStartInfo).GetProperty("ArgumentList", BindingFlags.Instance | BindingFlags.Public);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to get ArgumentList property for ProcessStartInfo");
                }
            }

            var value = _argumentListGetter?.GetValue(processStartInfo);

            // Yields null when the property is missing or its value is not a Collection<string>,
            // and ProcessStartEnter then keeps the Arguments string.
            return value as Collection<string>;
        }
    }
}
