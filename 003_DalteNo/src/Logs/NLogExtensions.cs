using System;

using NLog;
using NLog.Fluent;

namespace DalteNo.Logs
{

    /// <summary>
    /// Custom NLog extension functions used to inject internal loglevels
    /// </summary>
    public static partial class NLogExtensions
    {
        /// <summary>
        /// Logs a message with our app-specific "ALWAYS" log level
        ///
        /// The message is written at the Fatal level with a "level name override" property value
        /// </summary>
        public static void Always(this ILogger logger, LogMessageGenerator msgFunc)
        {
            // A null generator throws even when Fatal is disabled.
            if (msgFunc == null)
                throw new ArgumentNullException("msgFunc");

            // The generator runs only when Fatal is enabled; otherwise no message text is built
            // and nothing is written.
            if (logger.IsFatalEnabled)
            {
                logger.Fatal()
                    .Property("levelNameOverride", "ALWAYS")
                    .Message(GenerateSafely(msgFunc))
                    .Write();
            }
        }

        /// <summary>
        /// Resilient helper method to call a lambda that returns a log message
        /// string, returning an error placeholder instead of leaking exceptions.
        /// </summary>
        private static string GenerateSafely(LogMessageGenerator generator)
        {
            try
            {
                return generator();
            }
            catch (Exception e)
            {
                // The exception's full ToString, including stack trace, becomes the message, so
                // callers never see it thrown.
                return string.Format("<ERROR RENDERING MESSAGE '{0}'>", e);
            }
        }
    }
}
