/*
 * Reads ProcessStartInfo.ArgumentList through reflection, so the code also loads and runs on
 * runtimes whose ProcessStartInfo has no such property. The PropertyInfo is looked up on first use
 * and cached in the instance.
 */
using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;

using NLog;
using LanlaTra.Product.Protect.Rules.CmdInjection;

namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    public class ProcessStartInfoHelper : IProcessStartInfoHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProcessStartInfoHelper));

        /// <summary>
        /// Stays null if the lookup throws or finds no property, so the lookup is repeated on every
        /// later call.
        /// </summary>
        private PropertyInfo _argumentListGetter;

        public ICollection<string> GetArgumentList(ProcessStartInfo processStartInfo)
        {
            if (_argumentListGetter == null)
            {
                try
                {
                    _argumentListGetter = typeof(ProcessStartInfo).GetProperty(@"ArgumentList", BindingFlags.Public | BindingFlags.Instance);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to get ArgumentList property for ProcessStartInfo");
                }
            }
            var argumentList = _argumentListGetter?.GetValue(processStartInfo);
            // Gives null unless the value is a Collection<string>.
            return argumentList as Collection<string>;
        }
    }
}
