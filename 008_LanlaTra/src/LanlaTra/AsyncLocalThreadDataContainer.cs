/*
 * Holds one IThreadData per async flow in a static AsyncLocal; reads return
 * DummyThreadData.Instance when unset, and clearing stores that same instance.
 */
using System.Threading;

namespace LanlaTra
{
    public class AsyncLocalThreadDataContainer : IThreadDataContainer
    {
        public IThreadData ThreadData
        {
            get => ThreadDataHolder.Value ?? DummyThreadData.Instance;
            set => ThreadDataHolder.Value = value;
        }

        public void ClearThreadData()
        {
            ThreadDataHolder.Value = DummyThreadData.Instance;
        }

        private static readonly AsyncLocal<IThreadData> ThreadDataHolder = new AsyncLocal<IThreadData>();
    }
}
