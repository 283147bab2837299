/*
 * Reads ProcessStartInfo.ArgumentList through reflection, so the property is used only where the
 * running framework defines it. The PropertyInfo is cached in a field once it is found. Where the
 * property is absent, GetProperty returns null, the lookup repeats on every call and the method
 * returns null.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using DalteNo.Logs;

using NLog;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    // Wrapper class to isolate ArgumentList as an .Net.Standard2.0 dll runs in 4.x CLR runtime
    public class ProcessStartInfoHelper : IProcessStartInfoHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProcessStartInfoHelper");
        private PropertyInfo _argumentListGetter;

        /// <inheritdoc />
        public ICollection<string> GetArgumentList(ProcessStartInfo processStartInfo)
        {
            if (_argumentListGetter == null)
            {
                try
                {
                    _argumentListGetter = typeof(ProcessStartInfo).GetProperty("ArgumentList", BindingFlags.Public | BindingFlags.Instance);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Failed to get ArgumentList property for ProcessStartInfo");
                }
            }

            // The as cast yields null if the value is not a Collection<string>, and the
            // null-conditional call yields null when no property was found.
            return _argumentListGetter?.GetValue(processStartInfo) as System.Collections.ObjectModel.Collection<string>;
        }
    }
}
