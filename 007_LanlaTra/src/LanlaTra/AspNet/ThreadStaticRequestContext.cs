using System;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// Allows a thread static instance of RequestContext, meaning there will be
    /// one of these per every thread (only one actual instance, but a separate
    /// singleton access per thread).
    /// </summary>
    public class ThreadStaticRequestContext : IRequestContext
    {
        /// <summary>
        /// Every field here is per thread, so request data is lost whenever ASP.NET moves a request
        /// to another thread.
        /// </summary>
        [ThreadStatic]
        private static RequestData _request;

        [ThreadStatic]
        private static RequestActivity _requestActivity;

        [ThreadStatic]
        private static IProtectContext _protectContext;

        /// <summary>
        /// Defaults to false on each thread until it is set.
        /// </summary>
        [ThreadStatic]
        private static bool _shouldRequestBeAnalyzed;

        /// <summary>
        /// Gets RequestData currently associated with this thread.
        /// </summary>
        public RequestData Current => _request;

        /// <summary>
        /// Associates a RequestData with this thread, replacing it if it exists.
        /// </summary>
        /// <param name="request"></param>
        public void SetCurrent(RequestData request) => _request = request;

        /// <inheritdoc/>
        public RequestActivity RequestActivity
        {
            get => _requestActivity;
            set => _requestActivity = value;
        }

        /// <inheritdoc />
        public IProtectContext ProtectContext
        {
            get => _protectContext;
            set => _protectContext = value;
        }

        public bool ShouldRequestBeAnalyzed
        {
            get => _shouldRequestBeAnalyzed;
            set => _shouldRequestBeAnalyzed = value;
        }
    }
}
