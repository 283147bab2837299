namespace LanlaTra.AspNet.Framework.Threading
{
    /// <summary>
    /// Joins the threads ASP.NET runs a request on to that request's thread data.
    /// </summary>
    public interface IThreadingManager
    {
        void HostThread(object key);
        void ChildThread(object key);
    }
}
