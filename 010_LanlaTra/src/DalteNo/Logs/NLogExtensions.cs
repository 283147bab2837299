/*
 * Writes a message at Fatal level tagged "ALWAYS", so it appears whenever Fatal output is enabled.
 */
using NLog;
using NLog.Fluent;
using System;

namespace DalteNo.Logs
{
    public static partial class NLogExtensions
    {
        public static void Always(this ILogger logger, string msg)
        {
            // A null message throws even when Fatal logging is disabled.
            if (msg == null)
                throw new ArgumentNullException(nameof(msg));

            if (logger.IsFatalEnabled)
            {
                logger.Fatal().Property("levelNameOverride", "ALWAYS").Message(msg).Write();
            }
        }
    }
}
