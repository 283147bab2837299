namespace FlatSharp
{
    /// <summary>
    /// A configuration option for the deserializer.
    /// </summary>
    public enum FlatBufferDeserializationOption
    {
        /// <summary>
        /// The most efficient once-over serializer. Reads all data up front and creates all child objects in one shot.
        /// The object graph is immutable.
        /// </summary>
        Lazy = 0,

        /// <summary>
        /// Deserializes the object graph progressively; child objects are created as needed. Data is cached.
        /// This could also be called "lazy caching", but that would be confusing because it is not the same "lazy"
        /// as the "lazy" option, which does not cache child objects as they are created.
        /// The object graph is immutable.
        /// </summary>
        Progressive = 1,

        /// <summary>
        /// Greedy deserialization has equivalent performance to standard FlatBuffers; child objects are deserialized
        /// on the same deserialization that the root table was deserialized on.
        /// The object graph is immutable.
        /// </summary>
        Greedy = 2,

        /// <summary>
        /// Greedy deserialization in a mutable object graph. Allocates memory ahead of time for all
        /// serialized fields and exposes them as settable properties. Does not yet support
        /// union or struct vectors.
        /// The layout of the object graph is exactly the same as the Greedy deserialization option.
        /// </summary>
        GreedyMutable = 3,

        /// <summary>
        /// The default deserialization option.
        /// </summary>
        Default = GreedyMutable,
    }
}
