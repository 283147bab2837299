/*
 * Holds one spelling of a configuration key together with the KeyDialect it belongs to; both
 * properties stay settable after construction, and ToString prints the key before the dialect.
 */
namespace DalteNo.Configurations.Internals.Models
{
    public class TranslatedDialect
    {
        private KeyDialect dialect;
        private string key;

        public KeyDialect Dialect
        {
            get { return this.dialect; }
            set { this.dialect = value; }
        }

        public string Key
        {
            get { return this.key; }
            set { this.key = value; }
        }

        /// <summary>
        /// Arguments are stored unchecked, so a null key is kept as null.
        /// </summary>
        public TranslatedDialect(KeyDialect dialect, string key)
        {
            Dialect = dialect;
            Key = key;
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}, {2}: {3}", "Key", Key, "Dialect", Dialect);
        }
    }
}
