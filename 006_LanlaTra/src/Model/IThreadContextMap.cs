namespace LanlaTra.Model
{
    /// <summary>
    /// Maps a thread Id to a TelrarioThreadContex for the eated thread.
    /// </summary>
    public interface IThreadContextMap
    {
        /// <summary>
        /// Adds a thread to the map.
        /// </summary>
        /// <param name="key">The thread id.</param>
        /// <param name="thread">The TelrarioThreadContexst.</param>
        void AddOrReplace(object key, ThreadContext thread);

        /// <summary>
        /// Remove the ThreadContext for the specified thread id.
        /// </summary>
        /// <param name="key">The thread id.</param>
        /// <returns>True if the thread was removed, false otherwise.</returns>
        bool Remove(object key);

        /// <summary>
        /// Try to get the ThreadContext for the specified thread id.
        /// </summary>
        /// <param name="key">The thread id</param>
        /// <param name="thread">The ThreadContext.</param>
        /// <returns>True if the TelrarioThreadContex was found, false otherwise.</returns>
        bool TryGetValue(object key, out ThreadContext thread);
    }
}
