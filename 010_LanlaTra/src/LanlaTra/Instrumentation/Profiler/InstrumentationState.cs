/*
 * Tells the profiler whether instrumentation may run in this AppDomain. It writes a public static
 * IsAppDomainSetup field on the container type supplied by the delegate helper, then reads the
 * field back to confirm the write.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Delegates;
using NLog;

namespace LanlaTra.Instrumentation.Profiler
{
    public class InstrumentationState : IInstrumentationState
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("InstrumentationState");

        private readonly Type _instrumentationContainerType;

        public InstrumentationState(IDelegateHelper delegateHelper)
        {
            _instrumentationContainerType = delegateHelper.GetContainerClass();
        }

        public bool SetAppDomainToReady()
        {
            Logger.Debug(() => "Notifying the profiler that instrumentation can be enabled.");
            return SetAppDomainReady(true);
        }

        public bool SetAppDomainToDisabled()
        {
            Logger.Debug(() => "Notifying profiler that instrumentation must be disabled.");
            return SetAppDomainReady(false);
        }

        /// <summary>
        /// Returns false instead of throwing when the field is missing, the access throws, or the
        /// value read back differs, and logs each case as an error.
        /// </summary>
        private bool SetAppDomainReady(bool enabled)
        {
            bool ready;
            try
            {
                var field = _instrumentationContainerType.GetField(
                    "IsAppDomainSetup",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (field == null)
                {
                    Logger.Error(
                        $"Failed to locate the field '{_instrumentationContainerType.FullName}.IsAppDomainSetup'. This application will not be analyzed.");
                    ready = false;
                }
                else
                {
                    field.SetValue(null, enabled);
                    var value = field.GetValue(null) as bool?;
                    // For example, SetAppDomainToDisabled reports success only if the field reads
                    // back false after the write.
                    ready = value.GetValueOrDefault() == enabled;
                }
            }
            catch (Exception e)
            {
                // The null-conditional keeps this log call from failing itself when the container
                // type is null.
                Logger.Error(e, $"An error occurred while accessing the field '{_instrumentationContainerType?.FullName}.IsAppDomainSetup'. This application will not be analyzed.");
                ready = false;
            }

            return ready;
        }
    }
}
