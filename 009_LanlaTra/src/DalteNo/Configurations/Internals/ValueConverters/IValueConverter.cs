using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    /// <summary>
    /// Converter which supports agent configuration specified in string format.
    /// </summary>
    public interface IValueConverter
    {
        /// <summary>
        /// Type format supported by the converter.
        /// </summary>
        Type Format { get; }

        /// <summary>
        /// Converts raw string to the option type.
        /// </summary>
        /// <param name="value">value to be converted</param>
        /// <param name="result">option type object (if convert was successful)</param>
        /// <returns>true if convert was successful, false otherwise</returns>
        bool TryConvert(string value, out object result);

        /// <summary>
        /// Provides default value for the converter.
        /// </summary>
        /// <returns>Option type</returns>
        object GetDefaultValue();
    }
}
