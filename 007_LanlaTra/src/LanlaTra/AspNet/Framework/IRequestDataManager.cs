using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Model.Http;

namespace LanlaTra.AspNet.Framework
{
    public interface IRequestDataManager
    {
        bool GetOrCreateRequestDataForThread(object key, RequestWrapper httpRequest, out ThreadContext threadContext);
        void HandleRequestEnd(object key);
    }
}
