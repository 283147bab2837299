using System.Collections.Specialized;

namespace LanlaTra.AspNet.Model.Http
{
    public partial class RequestWrapper
    {
        // The unvalidated collections, so that reading them never trips ASP.NET request validation.
        private NameValueCollection GetHeadersFromRequest() => _httpRequest.Unvalidated.Headers;

        private NameValueCollection GetQueryStringFromRequest() => _httpRequest.Unvalidated.QueryString;
    }
}
