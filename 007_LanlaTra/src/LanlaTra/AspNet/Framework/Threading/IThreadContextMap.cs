namespace LanlaTra.AspNet.Framework.Threading
{
    /// <summary>
    /// The thread data of each running request, by the request's key.
    /// </summary>
    public interface IThreadContextMap
    {
        void AddOrReplace(object key, ThreadContext threadContext);
        bool TryGetValue(object key, out ThreadContext threadContext);
        bool Remove(object key);
    }
}
