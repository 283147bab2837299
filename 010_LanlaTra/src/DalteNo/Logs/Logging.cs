/*
 * Exposes one shared NLog logger named "Global".
 */
using NLog;

namespace DalteNo.Logs
{
    public static class Logging
    {
        public static ILogger GlobalLogger { get; } = NLogManager.CreateLogger("Global");
    }
}
