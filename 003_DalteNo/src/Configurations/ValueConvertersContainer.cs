using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.ValueConverters;
using DalteNo.Logs;

namespace DalteNo.Configurations
{
    /// <summary>
    /// Maps each target type to one converter; a type with no converter is treated as a programming
    /// error, not a failed conversion.
    /// </summary>
    public class ValueConvertersContainer : IValueConvertersContainer
    {
        private readonly IDictionary<Type, IValueConverter> _converters;

        /// <summary>
        /// Creates an object which maintains an internal dictionary of available value converters.
        /// 
        /// A value converter is used to convert a string into some other format within the agent.
        /// If this conversion should fail, the proper format default value applies.
        /// </summary>
        /// <param name="converters">List of converters to create internal dictionary with</param>
        public ValueConvertersContainer(IList<IValueConverter> converters)
        {
            // ToDictionary throws on two converters sharing the same Format, so each format may be
            // registered only once.
            _converters = converters.ToDictionary(x => x.Format,
                x => x);
        }

        /// <summary>
        /// ValueConverters are stored in a dictionary keyed by their format.
        /// 
        /// Look up the converter for the requested type and attempt to convert the string value to that type.
        /// </summary>
        /// <param name="requestedFormat">The Type of converter to use. Each converter type will correspond
        /// to a specific format of a value from the config.</param>
        /// <param name="value">String value from a configuration that will be converted into the requested format.</param>
        /// <param name="result"></param>
        /// <returns>True if conversion succeeded, false otherwise.</returns>
        public bool TryConvert(Type requestedFormat, string value, out object result)
        {
            // An unregistered type throws instead of returning false, so callers only get false
            // for values that are present but malformed.
            if (!_converters.TryGetValue(requestedFormat, out IValueConverter converter))
            {
                throw new Exception($"No value converters found for type {requestedFormat.FullName} to convert value {value ?? "(null)"}.");
            }
            // The out parameter has to be assigned before the converter call; on failure result
            // holds whatever the converter left, so callers should ignore it when false is
            // returned.
            result = null;
            if (!converter.TryConvert(value, out result))
            {
                // Logged at debug level only, because a failed conversion is expected and the
                // caller falls back to the format default.
                Logging.LogDebug(() => $"Failed to convert value [{value ?? "(null)"}] into the requested format {requestedFormat.FullName}.");
                return false;
            }
            return true;
        }
    }
}
