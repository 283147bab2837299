namespace DalteNo.Configurations.Models
{
    /// <summary>
    /// One candidate name for a setting in a single dialect.
    /// </summary>
    public class TranslatedDialect
    {
        public KeyDialect Dialect { get; set; }

        /// <summary>
        /// The <see cref="Dialect"/> specific language for the config setting.
        /// All api keys are dotted string notation while environment variables are caps, underscore separated
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Neither argument is validated, so a null key is stored as given.
        /// </summary>
        public TranslatedDialect(KeyDialect dialect,string key)
        {
            Dialect = dialect;
            Key = key;
        }

        public override string ToString()
        {
            return $"{nameof(Key)}: {Key}, {nameof(Dialect)}: {Dialect}";
        }
    }
}
