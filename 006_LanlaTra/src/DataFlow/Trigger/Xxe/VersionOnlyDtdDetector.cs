using LanlaTra.DataFlow;
using System;
using LanlaTra.Sensors;

namespace LanlaTra.DataFlow.Trigger.Xxe
{
    /// <summary>
    /// This detector will detect if XXE is allowed based on version of .NET Framework.
    /// </summary>
    public class VersionOnlyDtdDetector : IDtdAllowedDetector
    {
        /// <summary>
        /// This boundary is shared with the other XXE detectors: a target framework below 4.5.2 is
        /// treated as resolving DTDs by default.
        /// </summary>
        private static readonly Version _452 = new Version(4,5,2);

        private readonly SensorsInitState _sensorInitState;

        public VersionOnlyDtdDetector(SensorsInitState sensorInitState)
        {
            _sensorInitState = sensorInitState;
        }

        /// <summary>
        /// This ignores the call context entirely and judges only by the application's target
        /// framework version.
        /// </summary>
        public bool IsXxeAllowed(ref DataFlowContext context)
        {
            return _sensorInitState.TargetFramework < _452;
        }
    }
}
