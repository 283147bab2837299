namespace DalteNo.Configurations
{
    /// <summary>
    /// This class represents metadata about a key in the configuration system. It contains the name of the key, a boolean value to indicate if the
    /// key data is sensitive (personal info), and another boolean value to indicate if the key contains sensitive (secret) data.
    /// </summary>
    public class KeyMetadata
    {

        /// <summary>
        /// This method initializes the object.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isSensitive"></param>
        /// <param name="isSecret"></param>
        public KeyMetadata(string name, bool isSensitive, bool isSecret)
        {
            // Name, sensitivity and secrecy are fixed at construction and cannot change
            // afterwards.
            Name = name;
            IsSensitive = isSensitive;
            IsSecret = isSecret;
        }

        /// <summary>
        /// This property returns the name of the key.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// This property identifies the key as containing sensitive (personal) data.
        /// </summary>
        public bool IsSensitive { get; }

        /// <summary>
        /// This property identifies the key as containing secret data.
        /// </summary>
        public bool IsSecret { get; }

    }
}
