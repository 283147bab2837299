using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class ProcessStartInfoHelper : IProcessStartInfoHelper
    {
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("ProcessStartInfoHelper");

        private PropertyInfo _argumentListGetter;

        /// <summary>
        /// Gets the argument list of a `ProcessStartInfo` instance. This property is not available in all runtimes.
        /// This method uses reflection to ensure all runtimes are supported.
        /// </summary>
        /// <exception cref="System.MemberAccessException"></exception>
        /// <exception cref="System.Reflection.TargetException"></exception>
        /// <exception cref="System.Reflection.TargetInvocationException"></exception>
        /// <exception cref="System.Reflection.TargetParameterCountException"></exception>
        public ICollection<string> GetArgumentList(ProcessStartInfo processStartInfo)
        {
            // The lookup is cached after a hit. A null result is retried on each call, so runtimes
            // without the property repeat the reflection lookup every time.
            if (_argumentListGetter == null)
            {
                try
                {
                    // GetProperty returns null rather than throwing when the name is absent.
                    _argumentListGetter = typeof(ProcessStartInfo).GetProperty("ArgumentList", BindingFlags.Instance | BindingFlags.Public);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Failed to get ArgumentList property for ProcessStartInfo");
                }
            }

            // Returns null when the property is absent or the value is not a Collection<string>,
            // so callers must handle null. GetValue exceptions are not caught here.
            return (_argumentListGetter?.GetValue(processStartInfo)) as Collection<string>;
        }
    }
}
