using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// Instances come only from the Handled and Unhandled factories, because the constructor is
    /// private. Request, Response, Provider and FormattedValue are fixed after creation, while
    /// Resolved stays publicly settable.
    /// </summary>
    public class ConfigurationResult
    {
        private ConfigurationRequest request;
        private ConfigurationResponse response;
        private IValueProvider provider;
        private object formattedValue;
        private bool resolved;

        /// <summary>
        /// The original request
        /// </summary>
        public ConfigurationRequest Request
        {
            get { return this.request; }
            private set { this.request = value; }
        }

        /// <summary>
        /// The parsed and formatted value. Properly structured too.
        /// </summary>
        public ConfigurationResponse Response
        {
            get { return this.response; }
            private set { this.response = value; }
        }

        /// <summary>
        /// The provider that handled request when we were resolving the values.
        /// </summary>
        public IValueProvider Provider
        {
            get { return provider; }
            private set { provider = value; }
        }

        /// <summary>
        /// The value that has been sanitized and is in the correct format that our code expects.
        /// Avoid the descriptive name "value" because it is unclear to callers what it actually
        /// means, and sanitized definitely conveys our intent.
        /// </summary>
        public object FormattedValue
        {
            get { return formattedValue; }
            private set { formattedValue = value; }
        }

        /// <summary>
        /// Has the configuration key been declared as handled
        ///
        /// This is different from just checking if FormattedValue is null because
        /// we want to be able to specify that configuration keys are actually supposed to be
        /// NULL.
        /// For example:
        /// "agent.logger.output_path": (string) NULL -- if the user wants to write to the console
        ///                                           -- we want that to be "resolved", but the value
        ///                                           -- still needs to be NULL.
        /// </summary>
        public bool Resolved
        {
            get { return resolved; }
            set { resolved = value; }
        }

        private ConfigurationResult()
        {
        }

        /// <summary>
        /// A plain unboxing cast, so T must match the stored runtime type exactly. A boxed int read
        /// as long throws InvalidCastException, and a null value read as a non-nullable value type
        /// throws NullReferenceException.
        /// </summary>
        public T GetFormattedValue<T>()
        {
            return (T)FormattedValue;
        }

        public override string ToString()
        {
            return $"{Request}, Resolved: {Resolved}";
        }

        /// <summary>
        /// Creates an result used when a configuration value has been handled. Or resolved
        /// </summary>
        public static ConfigurationResult Handled(object formattedValue, ConfigurationRequest request, ConfigurationResponse response, IValueProvider provider)
        {
            // Resolved is true here even when formattedValue is null, which lets a key resolve to
            // null on purpose.
            return new ConfigurationResult
            {
                FormattedValue = formattedValue,
                Request = request,
                Response = response,
                Provider = provider,
                Resolved = true
            };
        }

        /// <summary>
        /// Creates an result used when a configuration item has not been handled. Or resolved.
        /// Which means we need to set sensible defaults.
        /// </summary>
        public static ConfigurationResult Unhandled(object formattedValue, ConfigurationRequest request)
        {
            // The value passed in is the default to fall back on. Resolved is false, and Response
            // and Provider are null, so callers can see that no provider supplied it.
            return new ConfigurationResult
            {
                Request = request,
                Resolved = false,

                // Very important that the response and provider are null.
                FormattedValue = formattedValue,
                Response = null,
                Provider = null
            };
        }
    }
}
