using NLog;
using NLog.Fluent;
using System;

namespace DalteNo.Logs {
    /// <summary>
    /// Implements logging extensions, for logging levels above the highest NLog Fatal log level.
    /// </summary>
    /// <remarks>
    /// The `Fatal` log level is still viable from the Telrario perspective to log an error in the agent, 
    /// and in CLR Profiling to inform the user of a failure to load the profiler via a non standard CLR 
    /// Exception. This shim brings us up to the ALWAYS level, especially in relation to events that can 
    /// occur during the teardown of an application.
    /// </remarks>
    public static class NLogExtensions {
        /// <summary>
        /// NLog has no level above Fatal, so this writes at Fatal with a "levelNameOverride"
        /// property set to ALWAYS. It is still subject to Fatal being enabled.
        /// </summary>
        public static void Always(this ILogger logger, LogMessageGenerator msgFunc) {
            if(msgFunc == null) {
                throw new ArgumentNullException(nameof(msgFunc));
            }

            if(logger.IsFatalEnabled) {
                logger.Fatal()
                    .Property("levelNameOverride", "ALWAYS")
                    .Message(GetMessageAndCatchSafely(msgFunc))
                    .Write();
            }
        }

        /// <summary>
        /// The message factory runs inside a try block, so an exception from it becomes the logged
        /// text and never reaches the caller.
        /// </summary>
        private static string GetMessageAndCatchSafely(LogMessageGenerator md) {
            try {
                return md();
            }
            catch(Exception e) {
                return string.Format("<ERROR RENDERING MESSAGE '{0}'>", e);
            }
        }
    }
}
