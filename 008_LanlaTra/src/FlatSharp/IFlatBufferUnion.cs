namespace FlatSharp
{
    /// <summary>
    /// Describes a type that represents an "open" union.
    /// </summary>
    public interface IFlatBufferUnion
    {
        /// <summary>
        /// Gets the zero based index that helped describe which value is present.
        /// </summary>
        byte Discriminator { get; }
    }

    /// <summary>
    /// Describes a type that represents the actual value of union.
    /// </summary>
    /// <typeparam name="T1">Item 1 type.</typeparam>
    public interface IFlatBufferUnion<out T1> : IFlatBufferUnion
    {
        /// <summary>
        /// Gets the item 1 value.
        /// </summary>
        T1 Item1 { get; }
    }

    /// <summary>
    /// Describes a type that represents the actual value of union.
    /// </summary>
    /// <typeparam name="T1">Item 1 type.</typeparam>
    /// <typeparam name="T2">Item 2 type.</typeparam>
    public interface IFlatBufferUnion<out T1, out T2> : IFlatBufferUnion
    {
        /// <summary>
        /// Gets the item 1 value.
        /// </summary>
        T1 Item1 { get; }

        /// <summary>
        /// Gets the item 2 value.
        /// </summary>
        T2 Item2 { get; }
    }
}
