/*
 * Runs the caller's action inside the current telemetry context's IgnoreExceptions scope, which is
 * disposed even if the action throws.
 */
using System;
using NLog;
using DalteNo.Logs.Internal;

namespace DalteNo.Logs
{
    public static class TelemetryLoggingExtensions
    {
        public static void IgnoreInTelemetry(this ILogger logger, Action<ILogger> action)
        {
            using (TelemetryLoggingContext.Current.IgnoreExceptions())
            {
                action(logger);
            }
        }
    }
}
