using System;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// Mutable result of asking one provider for one key. Handled stays false and the other members
    /// stay null until a provider sets them.
    /// </summary>
    public class ConfigurationResponse
    {
        /// <summary>
        /// Backing field for Handled
        /// </summary>
        private bool handled;

        /// <summary>
        /// Indicates whether a value has been discovered.
        /// </summary>
        public bool Handled
        {
            get { return this.handled; }
            set { this.handled = value; }
        }

        /// <summary>
        /// Backing field for Value
        /// </summary>
        private string value;

        /// <summary>
        /// The value of the configuration item in its original form.
        /// </summary>
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Backing field
        /// </summary>
        private Type handler;

        /// <summary>
        /// The type that is responsible for discovering the
        /// value in the configuration API.
        /// </summary>
        public Type Handler
        {
            get { return handler; }
            set { handler = value; }
        }

        /// <summary>
        /// Backing field
        /// </summary>
        private string sourceTranslation;

        /// <summary>
        /// The original form of the configuration key that was translated into the new form.
        /// </summary>
        public string SourceTranslation
        {
            get { return sourceTranslation; }
            set { sourceTranslation = value; }
        }

        /// <summary>
        /// Backing field
        /// </summary>
        private KeyDialect? dialect;

        /// <summary>
        /// Nullable, so a response that no dialect produced can be told apart from any real dialect
        /// value.
        /// </summary>
        public KeyDialect? Dialect
        {
            get { return dialect; }
            set { dialect = value; }
        }


        /// <summary>
        /// Prints Handled, Handler and SourceTranslation only. Value and Dialect are left out of
        /// the text.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}, {2}: {3}, {4}: {5}", "Handled", Handled, "Handler", Handler, "SourceTranslation", SourceTranslation);
        }
    }
}
