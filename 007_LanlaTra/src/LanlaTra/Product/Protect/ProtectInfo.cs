/*
 * Bundles a request's data, its activity record and its protect context into one read-only value,
 * built either from thread data or from the three parts directly.
 */
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Product.Protect
{
    public readonly struct ProtectInfo
    {
        public RequestData RequestData { get; }
        public RequestActivity RequestActivity { get; }
        public IProtectContext ProtectContext { get; }

        public static ProtectInfo Create(IThreadData threadData)
        {
            // A null threadData gives an info with all three members null instead of throwing.
            return new ProtectInfo(threadData?.Request, threadData?.RequestActivity, threadData?.ProtectContext);
        }

        public ProtectInfo(RequestData requestData, RequestActivity requestActivity, IProtectContext protectContext)
        {
            RequestData     = requestData;
            RequestActivity = requestActivity;
            ProtectContext  = protectContext;
        }
    }
}
