using System.Web;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// Simple class to store and retrieve plugin data about a thread.
    /// Uses HttpContext instead of ThreadStatic so we can store information accross the pipeline.
    /// </summary>
    public class AspNetThreadDataContainer : IThreadDataContainer
    {
        private const string TelrarioThreadData = "TELRARIO_THREAD_DATA";

        /// <summary>
        /// Gets or sets the telrario specific data about a request thread
        /// </summary>
        public IThreadData ThreadData
        {
            // With no current HttpContext, or an item of another type, this returns the shared
            // dummy instead of null, so callers never need a null check.
            get => HttpContext.Current?.Items[TelrarioThreadData] is ThreadData data
                ? data
                : DummyThreadData.Instance;
            set
            {
                // Outside a request a set is dropped silently, so a later get returns the dummy.
                if (HttpContext.Current != null)
                {
                    HttpContext.Current.Items[TelrarioThreadData] = value;
                }
            }
        }

        /// <summary>
        /// Clears telrario specific data about a request thread
        /// </summary>
        public void ClearThreadData()
        {
            if (HttpContext.Current != null)
            {
                // Stores the dummy instead of removing the key, so a read afterwards returns the
                // same dummy as a missing entry.
                HttpContext.Current.Items[TelrarioThreadData] = DummyThreadData.Instance;
            }
        }
    }
}
