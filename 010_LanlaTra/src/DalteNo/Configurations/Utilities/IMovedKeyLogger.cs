/*
 * Logs a setting from a named source when its key has moved.
 */
namespace DalteNo.Configurations.Utilities
{
    public interface IMovedKeyLogger
    {
        void LogKeyIfMoved(string key, ConfigSetting setting, string source);
    }
}
