// Stand-in for part of the FlatSharp runtime (FlatSharp.Runtime is not served). Written from the
// generated serializers in 010_LanlaTra/src/AgentLibFlatbuffers*; only the members they and the
// AgentLib that calls them use.
using System;
using FlatSharp.Internal;

namespace FlatSharp
{
    public interface ISerializer
    {
        Type RootType { get; }
    }

    /// <summary>
    /// Serializes one table type: the buffer starts with the uoffset of the root table, as the
    /// FlatBuffers format lays it out.
    /// </summary>
    public interface ISerializer<T> : ISerializer
        where T : class
    {
        /// <summary>
        /// An upper bound of the bytes Write needs for item.
        /// </summary>
        int GetMaxSize(T item);

        /// <summary>
        /// Writes item into destination and returns the number of bytes written.
        /// </summary>
        int Write(byte[] destination, T item);

        /// <summary>
        /// Reads the root table of buffer; its properties read the buffer as they are used.
        /// </summary>
        T Parse(byte[] buffer);
    }

    public static class ISerializerExtensions
    {
        public static ISerializer<T> AsISerializer<T>(this IGeneratedSerializer<T> serializer)
            where T : class
        {
            return new GeneratedSerializerWrapper<T>(serializer);
        }
    }

    public sealed class FlatBufferDeserializationContext
    {
        public FlatBufferDeserializationContext(FlatBufferDeserializationOption deserializationOption)
        {
            DeserializationOption = deserializationOption;
        }

        public FlatBufferDeserializationOption DeserializationOption { get; }
    }

    /// <summary>
    /// Thrown when a table read from a buffer is changed.
    /// </summary>
    public sealed class NotMutableException : Exception
    {
        public NotMutableException() : base("This object is read from a buffer and cannot be changed.")
        {
        }
    }

    internal sealed class GeneratedSerializerWrapper<T> : ISerializer<T>
        where T : class
    {
        /// <summary>
        /// Deepest nesting of tables and vectors a parse follows.
        /// </summary>
        private const short DepthLimit = 1000;

        private readonly IGeneratedSerializer<T> _inner;

        public GeneratedSerializerWrapper(IGeneratedSerializer<T> inner)
        {
            _inner = inner;
        }

        public Type RootType => typeof(T);

        public int GetMaxSize(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // The root uoffset and the padding that may precede the root table.
            return checked(_inner.GetMaxSize(item) + 4 + SerializationContext.MaxAlignment);
        }

        public int Write(byte[] destination, T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            var context = new SerializationContext(destination.Length);
            // The root uoffset sits at 0; the root table is allocated after it.
            context.AllocateSpace(4, 4);
            _inner.Write(default(SpanWriter), destination, item, 0, context);
            return context.Offset;
        }

        public T Parse(byte[] buffer)
        {
            if (buffer == null || buffer.Length < 4)
            {
                throw new ArgumentException("A FlatBuffers buffer holds at least the root uoffset.", nameof(buffer));
            }

            return _inner.Parse(new ArrayInputBuffer(buffer), new GeneratedSerializerParseArguments(0, DepthLimit));
        }
    }
}
