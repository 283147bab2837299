/*
 * Pairs a request with its outcome: the response and provider that answered it, the value already
 * converted to the requested format, and a resolved flag. Because the constructor is private,
 * instances come only from the two factories. Handled sets the flag to true, while Unhandled sets
 * it to false and leaves the response and provider null.
 */
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// A discovered configuration value for a particular key.
    /// </summary>
    public class ConfigurationResult
    {
        // Note: This is not a struct, defensive copies are a problem

        public ConfigurationRequest Request { get; }
        public ConfigurationResponse Response { get; }
        public IValueProvider Provider { get; }
        public object FormattedValue { get; }
        public bool Resolved { get; }

        private ConfigurationResult(ConfigurationRequest request, ConfigurationResponse response, IValueProvider provider, object formattedValue, bool resolved)
        {
            Request = request;
            Response = response;
            Provider = provider;
            FormattedValue = formattedValue;
            Resolved = resolved;
        }

        /// <summary>
        /// This is a plain cast, so asking for a type that FormattedValue does not hold throws
        /// InvalidCastException. A null value cast to a non-nullable value type throws
        /// NullReferenceException.
        /// </summary>
        public T GetFormattedValue<T>() => (T) FormattedValue;

        public override string ToString()
        {
            return $"{Request}, Resolved: {Resolved}";
        }
        
        public static ConfigurationResult Handled(object formattedValue, ConfigurationRequest request, ConfigurationResponse response, IValueProvider provider)
            => new ConfigurationResult(request, response, provider, formattedValue, resolved: true);

        public static ConfigurationResult Unhandled(object formattedValue, ConfigurationRequest request)
            => new ConfigurationResult(request, response: null, provider: null, formattedValue, resolved: false);
    }
}
