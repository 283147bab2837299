/*
 * Takes control of one log type, optionally for a named source; disposable.
 */
using System;

namespace DalteNo.Logs
{
    public interface ILoggingConfigurationBridge : IDisposable
    {
        void TakeControlOfLogging(LoggingType logType, string logSource = null);
    }
}
