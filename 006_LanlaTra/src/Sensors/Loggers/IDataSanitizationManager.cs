using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Loggers
{
    /// <summary>
    /// Data sanitization.
    /// </summary>
    public interface IDataSanitizationManager
    {
        /// <summary>
        /// Initializes the data sanitization manager.
        /// </summary>
        /// <param name="dataSanitizationSettings">List of settings from server.</param>
        void Initialize(IList<DataSanitizationSetting> dataSanitizationSettings);

        /// <summary>
        /// Get the sanitized value if matched.
        /// </summary>
        /// <param name="name">original value</param>
        /// <param name="sanitizedValue">the sanitized value.</param>
        /// <returns>If it matched</returns>
        bool TryGetSanitizedValue(string name, out string sanitizedValue);
    }
}
