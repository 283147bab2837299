/*
 * Pairs a key with the KeyDialect it is written in; Translation keeps a list of these for one
 * original key.
 */
namespace DalteNo.Configurations.Models
{
    public class TranslatedDialect
    {
        public KeyDialect Dialect { get; set; }
        public string Key { get; set; }

        public TranslatedDialect(KeyDialect dialect, string key)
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
