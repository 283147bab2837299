namespace FlatSharp
{
    /// <summary>
    /// Describes a type that can be serialized with a <see cref="ISerializer"/>.
    /// </summary>
    public interface IFlatBufferSerializable
    {
        /// <summary>
        /// Gets the serializer used to serialize this object. Can be null! If it is present,
        /// it will always return a non-null value.
        /// </summary>
        ISerializer Serializer { get; }
    }

    /// <summary>
    /// Describes a type that can be serialized with a <see cref="ISerializer{T}"/>.
    /// </summary>
    public interface IFlatBufferSerializable<T> : IFlatBufferSerializable
    #pragma warning disable SA1648
        where T : class
    #pragma warning restore SA1648
    {
        /// <summary>
        /// Gets the serializer used to serialize this table. Can be null! If it is present,
        /// it will always return a non-null value.
        /// </summary>
        new ISerializer<T> Serializer { get; }
    }
}
