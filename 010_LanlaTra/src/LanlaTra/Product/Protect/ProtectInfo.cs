using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// A collection of low-level structures used for Protect. These refer to the transport,
    /// activity, and context of an HTTP request. RequestData refers to a concise data transfer object
    /// containing information about the request. RequestActivity is a more complete structure containing references
    /// to more detailed information about the request - the data flow of a request.
    /// </summary>
    public readonly struct ProtectInfo
    {
        /// <summary>
        /// Any of these can be null when the struct was created from null thread data.
        /// </summary>
        public RequestData RequestData { get; }
        public RequestActivity RequestActivity { get; }
        public IProtectContext ProtectContext { get; }

        /// <summary>
        /// Create a ProtectInfo struct object with the provided thread data or an object wrapping the nulls if threadData is null.
        /// </summary>
        public static ProtectInfo Create(IThreadData threadData)
        {
            // When created with null threadData, return a ProtectInfo with null content.
            // This allows a simpler non-null check before passing these data structures into different sections of the agent
            return new ProtectInfo(threadData?.Request, threadData?.RequestActivity, threadData?.ProtectContext);
        }

        /// <summary>
        /// Stores the references as given; none are checked for null.
        /// </summary>
        public ProtectInfo(RequestData requestData, RequestActivity requestActivity, IProtectContext protectContext)
        {
            RequestData = requestData;
            RequestActivity = requestActivity;
            ProtectContext = protectContext;
        }
    }
}
