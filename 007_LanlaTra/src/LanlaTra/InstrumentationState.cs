using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra
{
    /// <summary>
    /// State of instrumentation.
    /// </summary>
    public class InstrumentationState : IInstrumentationState
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(InstrumentationState));

        /// The type of the class where instrumentation has been compiled.
        private readonly Type _instrumentationContainerType;

        public InstrumentationState(IDelegateHelper delegateHelper)
        {
            // The container type is resolved once, so every later state change targets the same
            // compiled class.
            _instrumentationContainerType = delegateHelper.GetContainerClass();
        }

        /// <summary>
        /// Notifies the profiler that instrumentation can be enabled.
        /// </summary>
        /// <returns>True if the operation was successful.</returns>
        public bool SetAppDomainToReady()
        {
            Logging.LogDebug(
                () => "Notifying the profiler that instrumentation can be enabled."
            );
            
            return SetAppDomainReady(true);
        }

        /// <summary>
        /// Notifies profiler that instrumentation must be disabled.
        /// </summary>
        /// <returns>True if the operation was successful.</returns>
        public bool SetAppDomainToDisabled()
        {
            Logging.LogDebug(
                () => "Notifying profiler that instrumentation must be disabled."
            );

            return SetAppDomainReady(false);
        }

        /// <summary>
        /// Sets the state of instrumentation for the current app domain.
        /// </summary>
        /// <param name="enabled">True if the instrumentation is allowed to instrument.</param>
        /// <returns>True if the operation was successful.</returns>
        private bool SetAppDomainReady(bool enabled)
        {
            var result = false;

            try
            {
                // The profiler is signalled only through this public static field, looked up by
                // name on the container type; renaming it on either side disables analysis for the
                // application.
                var field = _instrumentationContainerType.GetField("IsAppDomainSetup", BindingFlags.Static | BindingFlags.Public);
                if (field == null)
                {
                    Logger.Error(
                        $"Failed to locate the field '{_instrumentationContainerType.FullName}.IsAppDomainSetup'. This application will not be analyzed."
                    );
                    result = false;
                }
                else
                {
                    field.SetValue(null, enabled);
                    var appDomainReadyField = field.GetValue(null) as bool?;

                    // Reading the field back confirms the write took effect; a field that is not a
                    // bool reads as null, becomes false, and so reports success only when
                    // disabling.
                    result = appDomainReadyField.GetValueOrDefault() == enabled;
                }
            }
            catch (Exception ex)
            {
                // Any reflection failure, such as a type mismatch in SetValue, is logged and
                // reported as false rather than thrown to the caller.
                Logger.Error(ex,
                    $"An error occurred while accessing the field '{_instrumentationContainerType.FullName}.IsAppDomainSetup'. This application will not be analyzed."
                );

                result = false;
            }

            return result;
        }
    }
}
