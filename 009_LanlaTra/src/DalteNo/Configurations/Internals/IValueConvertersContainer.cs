using System;
using DalteNo.Configurations.Internals.ValueConverters;

namespace DalteNo.Configurations.Internals
{
    /// <summary>
    /// Dispatches conversion by requested Type to a matching converter.
    /// </summary>
    public interface IValueConvertersContainer
    {
        /// <summary>
        /// Returns conversion result if convert was successful.
        /// False otherwise.
        /// </summary>
        /// <param name="requestedFormat">requested format to convert the raw value to.</param>
        /// <param name="value">raw string value to be converted to the requested type.</param>
        /// <param name="result">type object if convert was successful, null otherwise.</param>
        /// <returns>true if successful, false otherwise.</returns>
        bool TryConvert(Type requestedFormat, string value, out object result);

        /// <summary>
        /// Returns default value for the requested format.
        /// </summary>
        /// <param name="requestedFormat">requested format.</param>
        /// <returns>type object (if exists)</returns>
        object GetDefaultValue(Type requestedFormat);
    }
}
