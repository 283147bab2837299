using System.Threading;

namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// A mapping between a <see cref="Thread"/> and its associated <see cref="ThreadContext"/>
    /// </summary>
    public interface IThreadContextMap
    {
        /// <summary>
        /// Adds or updates an item to the map.
        /// </summary>
        /// <param name="key">
        /// The object that represents the key. Usually this is a <see cref="Thread"/>.
        /// </param>
        /// <param name="thread">
        /// The thread context associated with the given <paramref name="key"/>
        /// </param>
        void AddOrReplace(object key, ThreadContext thread);

        /// <summary>
        /// Removes a given object from the map given its key
        /// </summary>
        /// <param name="key">
        /// The object that represents the key. Usually this is a <see cref="Thread"/>.
        /// </param>
        /// <returns>
        /// true if the thread was succesfully found and then removed, false otherwise
        /// </returns>
        bool Remove(object key);

        /// <summary>
        /// Tries to get the thread context associated with the given key.
        /// </summary>
        /// <param name="key">
        /// The object that represents the key. Usually this is a <see cref="Thread"/>.
        /// </param>
        /// <param name="thread">
        /// The resulting <see cref="ThreadContext"/>. The value of this parameter
        /// is <c>null</c> when the method returns false.
        /// </param>
        /// <returns>
        /// true if the thread was successfully found in the map, false otherwise.
        /// </returns>
        bool TryGetValue(object key, out ThreadContext thread);
    }
}
