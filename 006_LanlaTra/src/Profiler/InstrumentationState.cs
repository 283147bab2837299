using System;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Sensors.Utilities;
using NLog;

namespace LanlaTra.Profiler
{
    public class InstrumentationState : IInstrumentationState
    {
        /// <summary>
        /// The type containing fields to manipulate that control the profiler.
        /// </summary>
        private readonly Type _instrumentationContainerType;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(InstrumentationState));

        public InstrumentationState(IDelegateHelper delegateHelper)
        {
            _instrumentationContainerType = delegateHelper.GetContainerClass();
        }
        
        public bool SetAppDomainToReady()
        {
            Logging.GlobalLogger.Debug(() => $"Notifying the profiler that instrumentation can be enabled.");
            return SetAppDomainReady(true);
        }

        public bool SetAppDomainToDisabled()
        {
            Logging.GlobalLogger.Debug(() => $"Notifying profiler that instrumentation must be disabled.");
            return SetAppDomainReady(false);
        }
        
        private bool SetAppDomainReady(bool enabled)
        {
            // This method will work in both Frameworks and CoreCLR; in the former, we write to the class
            // that later will be used to decide whether or not to load Telrario into an AppDomain; in the
            // latter, we will write to a field the profiler can check later on to decide whether or not
            // it could run the ReJIT process.
            //
            // The implementation is mostly the same on both cases; the container type differs and is
            // injected through the constructor. If the field does not exist, or if it is not accessible,
            // the method returns false.
            //
            // On Framework, since the field requested to check is 'IsAppDomainSetup', if the method
            // returns false then the sensors are not even *loaded* into the AppDomain, which means
            // that every other heuristic we may have makes no actual sense. It is either we find such
            // field, or we must not assume the AppDomain should be analyzed.
            //
            // In CoreCLR, failing to find the field means most likely that something is off
            // and the sensors cannot continue.

            try
            {
                FieldInfo field = _instrumentationContainerType.GetField("IsAppDomainSetup", BindingFlags.Static | BindingFlags.Public);
                if (field == null)
                {
                    Logger.Error($"Failed to locate the field '{_instrumentationContainerType.FullName}.IsAppDomainSetup'. This application will not be analyzed.");
                    return false;
                }


                field.SetValue(null, enabled);
                return field.GetValue(null) is true == enabled;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"An error occurred while accessing the field '{_instrumentationContainerType?.FullName}.IsAppDomainSetup'. This application will not be analyzed.");
                return false;
            }
        }
    }
}
