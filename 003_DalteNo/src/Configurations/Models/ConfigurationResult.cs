using DalteNo.Configurations.ValueProviders;

namespace DalteNo.Configurations.Models
{
    /// <summary>
    /// Ties a request to the response and provider that answered it, along with the value converted
    /// to the requested type.
    /// </summary>
    public class ConfigurationResult
    {
        public ConfigurationRequest Request { get; set; }

        public ConfigurationResponse Response { get; set; }

        public IValueProvider Provider { get; set; }

        /// <summary>
        /// the object returned after the <see cref="Response"/>.Value is type converted based on the incoming request type.
        /// <see cref="Response"/>.Value will always be a string
        /// </summary>
        public object FormattedValue { get; set; }

        /// <summary>
        /// Whether the lookup produced a usable value; kept separate from Response.Handled.
        /// </summary>
        public bool Resolved { get; set; }

        public override string ToString()
        {
            // Only the request and outcome appear, so the value never reaches log text through
            // this method.
            return $"{Request}, Resolved: {Resolved}";
        }
    }
}
