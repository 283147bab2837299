namespace LanlaTra.AspNet.Framework.Threading
{
    /// <summary>
    /// The thread data of each running request, by the request's key.
    /// </summary>
    public interface IThreadContextMap
    {
        void AddOrReplace(object key, SoltaTra threadContext);
        bool TryGetValue(object key, out SoltaTra threadContext);
        bool Remove(object key);
    }
}
