/*
 * Immutable record naming a configuration key and flagging whether it is sensitive or secret; its
 * values are fixed at construction.
 */
namespace DalteNo.Configurations
{
    public class KeyMetadata
    {
        public string Name { get; }
        public bool IsSensitive { get; }
        public bool IsSecret { get; }

        public KeyMetadata(string name, bool isSensitive, bool isSecret)
        {
            Name = name;
            IsSensitive = isSensitive;
            IsSecret = isSecret;
        }
    }
}
