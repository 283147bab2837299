using System;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Why use this class?
    /// 
    /// ProtectScopeHelper exists to track if we are within a Protect method.
    /// We don't want to protect any other code where we may call where Detectors may be run.
    /// </summary>
    public sealed class ProtectScopeHelper : IDisposable
    {
        /// <summary>
        /// Per thread, so one request's scope never leaks into another thread.
        /// </summary>
        [ThreadStatic]
        private static bool isInsideProtectEvent;

        private readonly bool isSet;

        public static bool IsInsideProtectEvent => isInsideProtectEvent;

        public ProtectScopeHelper()
        {
            // Only the outermost helper sets and later clears the flag; nested helpers leave it
            // alone so an inner Dispose cannot end the outer scope early.
            if (!isInsideProtectEvent)
            {
                // Should be set to false at end of Dispose
                isInsideProtectEvent = true; 
                isSet = true;
            }
        }

        public void Dispose()
        {
            if (isSet)
            {
                isInsideProtectEvent = false;
            }
        }
    }
}
