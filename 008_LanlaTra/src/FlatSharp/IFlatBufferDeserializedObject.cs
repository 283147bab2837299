namespace FlatSharp
{
    using System;

    /// <summary>
    /// Describes an object deserialized from a buffer.
    /// </summary>
    public interface IFlatBufferDeserializedObject
    {
        /// <summary>
        /// The table or struct type that this was deserialized from.
        /// </summary>
        Type TableOrStructType { get; }

        /// <summary>
        /// The DeserializationContext from the deserialization operation.
        /// </summary>
        FlatBufferDeserializationContext DeserializationContext { get; }

        /// <summary>
        /// The input buffer.
        /// </summary>
        IInputBuffer InputBuffer { get; }

        /// <summary>
        /// If true, the object can be serialized by copying `InputBuffer[SerializationOffset : SerializationOffset + SerializationLength]`.
        /// </summary>
        bool CanSerializeWithMemoryCopy { get; }
    }
}
