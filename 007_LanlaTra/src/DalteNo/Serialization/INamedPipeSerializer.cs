namespace DalteNo.Serialization
{
    /// <summary>
    /// An object that serializes and deserializes objects used for named pipes interprocess communication.
    /// </summary>
    public interface INamedPipeSerializer
    {
        /// <summary>
        /// Serializes the specified object.
        /// </summary>
        byte[] Serialize<T>(T value);

        /// <summary>
        /// Deserializes the provided data.
        /// </summary>
        T Deserialize<T>(byte[] data);

        /// <summary>
        /// Deserializes the provided data at the specified count and index
        /// </summary>
        T Deserialize<T>(byte[] data, int index, int count);
    }
}
