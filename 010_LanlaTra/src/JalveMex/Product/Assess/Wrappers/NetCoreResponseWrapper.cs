using LanlaTra.Product.Assess.Wrappers;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Product.Assess.Wrappers
{
    public class NetCoreResponseWrapper : IResponseWrapper
    {
        readonly HttpResponse _httpResponse;

        public NetCoreResponseWrapper(HttpResponse httpResponse)
        {
            _httpResponse = httpResponse;
        }

        public void AddHeader(string name, string value)
        {
            if (_httpResponse.Headers.ContainsKey(name))
            {
                // An existing header gets the value added as a separate value,
                // so "a" then "b" yields both "a" and "b".
                _httpResponse.Headers.Append(name, value);
            }
            else
            {
                _httpResponse.Headers.Add(name, value);
            }
        }
    }
}
