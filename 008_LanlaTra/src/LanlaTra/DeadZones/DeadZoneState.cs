using System.Threading;

namespace LanlaTra.DeadZones
{
    /// <summary>
    /// Allows active instrumentation methods to disable analysis where it may be repetitive.
    /// </summary>
    public class DeadZoneState
    {
        /// <summary>
        /// Holds one id at a time; a later entry replaces it and nothing here clears it.
        /// </summary>
        private long _currentDeadZoneFunctionId = 0;

        /// <summary>
        /// Called by instrumentation code when entering a high frequency method to prevent spamming the analysis engine
        /// with uninteresting traces
        /// </summary>
        /// <param name="functionId">Identifier of the function entering the dead zone</param>
        public void EnterDeadZoneForFunction(long functionId)
        {
            // Interlocked keeps the 64-bit write atomic, so readers never see a torn id in a
            // 32-bit process.
            Interlocked.Exchange(ref _currentDeadZoneFunctionId, functionId);
        }

        /// <summary>
        /// Used to determine if a function should be executed or tracked
        /// </summary>
        /// <param name="functionId">Identifier of the function to check</param>
        /// <returns>True if the function is the one currently in the dead zone</returns>
        public bool IsInDeadZoneForFunction(long functionId)
        {
            return Interlocked.Read(ref _currentDeadZoneFunctionId) == functionId;
        }
    }
}
