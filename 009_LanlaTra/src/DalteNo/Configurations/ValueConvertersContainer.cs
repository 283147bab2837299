/*
 * Routes a string-to-type conversion to the one converter registered for the requested type, keyed
 * by each converter's Format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.ValueConverters;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Configurations
{
    /// <inheritdoc cref="IValueConvertersContainer" />
    public class ValueConvertersContainer : IValueConvertersContainer
    {
        private readonly IDictionary<Type, IValueConverter> converters;

        /// <inheritdoc />
        public ValueConvertersContainer(IList<IValueConverter> converters)
        {
            // Keyed by Format, so there can be only one converter per type. Two converters with
            // the same Format make ToDictionary throw.
            this.converters = converters.ToDictionary(c => c.Format, c => c);
        }

        /// <inheritdoc />
        public bool TryConvert(Type requestedFormat, string value, out object result)
        {
            result = null;

            // A type with no converter throws instead of returning false. False is kept for values
            // the chosen converter rejects, and those are logged at debug level.
            if (!this.converters.TryGetValue(requestedFormat, out var converter))
            {
                throw new Exception($"No value converters found for type {requestedFormat.FullName} to convert value {value ?? "(null)"}.");
            }

            if (!converter.TryConvert(value, out result))
            {
                Logging.LogDebug(() => $"Failed to convert value [{value ?? "(null)"}] into the requested format {requestedFormat.FullName}.");
                return false;
            }

            return true;
        }
    }
}
