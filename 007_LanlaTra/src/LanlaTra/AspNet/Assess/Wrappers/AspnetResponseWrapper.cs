/*
 * Adapts an ASP.NET HttpResponseBase to IResponseWrapper by passing AddHeader straight to the
 * response, so header code need not depend on System.Web.
 */
using System.Web;
using LanlaTra.Product.Assess.Wrappers;

namespace LanlaTra.AspNet.Assess.Wrappers
{
    public class AspnetResponseWrapper : IResponseWrapper
    {
        private readonly HttpResponseBase _response;

        public AspnetResponseWrapper(HttpResponseBase response)
        {
            _response = response;
        }

        public void AddHeader(string name, string value)
        {
            _response.AddHeader(name, value);
        }
    }
}
