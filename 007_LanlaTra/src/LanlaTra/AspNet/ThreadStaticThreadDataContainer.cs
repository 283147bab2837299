using System;
using LanlaTra.AspNet.Framework.Threading;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// Simple class to store and retrieve plugin data about a thread.
    /// Uses thread-static instance.  Thread-static instances are only
    /// preserved within a thread-pool thread.
    /// </summary>
    public class ThreadStaticThreadDataContainer : IThreadDataContainer
    {
        /// <summary>
        /// store the telrario specific data about a request thread
        /// </summary>
        [ThreadStatic]
        private static IThreadData _threadData;

        /// <summary>
        /// Gets or sets the telrario specific data about a request thread
        /// </summary>
        public IThreadData ThreadData
        {
            // An unset or null value reads as the shared dummy, so callers never receive null.
            get => _threadData ?? DummyThreadData.Instance;
            // Storing null is allowed; the getter still hands back the dummy.
            set => _threadData = value;
        }

        /// <summary>
        /// Clears telrario specific data about a request thread
        /// </summary>
        public void ClearThreadData() => _threadData = DummyThreadData.Instance;
    }
}
