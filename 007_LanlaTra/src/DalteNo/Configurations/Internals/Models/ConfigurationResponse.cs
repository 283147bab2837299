/*
 * Records what a value source answered for a key: whether it handled the request, the raw string
 * value, the type that handled it, which translated key and dialect matched, and free-form
 * metadata.
 */
using System;

namespace DalteNo.Configurations.Internals.Models
{
    public class ConfigurationResponse
    {
        public bool Handled { get; set; }
        public string Value { get; set; }
        public Type Handler { get; set; }
        public string SourceTranslation { get; set; }
        /// <summary>
        /// Nullable, so a response can carry no dialect at all.
        /// </summary>
        public KeyDialect? Dialect { get; set; }
        public string FriendlyMetadata { get; set; }

        public ConfigurationResponse(bool handled, string value, Type handler, string sourceTranslation, KeyDialect? dialect, string friendlyMetadata)
        {
            Handled = handled;
            Value = value;
            Handler = handler;
            SourceTranslation = sourceTranslation;
            Dialect = dialect;
            FriendlyMetadata = friendlyMetadata;
        }

        public override string ToString()
        {
            // Value and Dialect are left out of this text form.
            return $"{nameof(Handled)}: {Handled}, {nameof(Handler)}: {Handler}, {nameof(SourceTranslation)}: {SourceTranslation}, {nameof(FriendlyMetadata)}: {FriendlyMetadata}";
        }
    }
}
