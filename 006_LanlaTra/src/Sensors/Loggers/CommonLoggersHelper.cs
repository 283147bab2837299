using LanlaTra;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Loggers
{
    /// <summary>
    /// Gives every sensor logger one shared NLog configuration.
    /// </summary>
    internal class CommonLoggersHelper
    {
        /// <summary>
        /// To lock creation of new configuraiton
        /// </summary>
        private static object nlogConfigLock = new Object();

        /// <summary>
        /// See "Setup for async loggers" section in https://github.com/NLog/NLog/wiki/Getting%20started%20with%20NLog%20for%20.NET
        /// 
        /// If logger configuration has not been created, create it and return it. Otherwise will return existing configiration
        /// </summary>
        /// <returns></returns>
        public static LoggingConfiguration GetNLogConfiguration()
        {
            // The lock stops two threads from each seeing null and installing separate
            // configurations, which would drop targets added to the first one.
            lock(nlogConfigLock)
            {
                if (LogManager.Configuration == null)
                {
                    LogManager.Configuration = new LoggingConfiguration();
                }

                return LogManager.Configuration;
            }
        }
    }
}
