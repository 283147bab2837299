using System.Threading;

namespace DalteNo.Wrappers
{
    /// <summary>
    /// A named mutex held by this thread, as MutexFactory hands it out.
    /// </summary>
    public class MutexWrapper : IMutexWrapper
    {
        private readonly Mutex _mutex;

        public MutexWrapper(string name, Mutex mutex)
        {
            Name = name;
            _mutex = mutex;
        }

        public string Name { get; }

        public void ReleaseMutex()
        {
            _mutex.ReleaseMutex();
        }

        public void Dispose()
        {
            _mutex.Dispose();
        }
    }
}
