using System;

namespace DalteNo.Configurations.Internals.ValueConverters
{
    /// <summary>
    /// Format names the one Type this converter handles; TryConvert returns false instead of a
    /// value when the string does not parse.
    /// </summary>
    public interface IValueConverter
    {
        Type Format { get; }

        /// <summary>
        /// Attempt to convert a string to a value.
        /// 
        /// <para>Implementations of this are responsible for propagating parsing and type parsing errors.</para>
        /// </summary>
        /// <param name="value">the string to attempt to convert</param>
        /// <param name="result">resulting value</param>
        bool TryConvert(string value, out object result);

        /// <summary>
        /// Provide the default value for this type. e.g. parsing an `int` would return `0` and parsing a
        /// a bool would return `false`.
        /// </summary>
        /// <returns>The schemas default value which is the best zero value for this type.</returns>
        object GetDefaultValue();
    }
}
