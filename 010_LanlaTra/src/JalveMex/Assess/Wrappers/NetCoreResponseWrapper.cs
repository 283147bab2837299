using LanlaTra.Product.Assess.Wrappers;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Assess.Wrappers
{
    /// <summary>
    /// Wrapper class around the .net core Response class.
    /// </summary>
    public class NetCoreResponseWrapper : IResponseWrapper
    {
        /// <summary>
        /// The wrapped HTTP response.
        /// </summary>
        private readonly HttpResponse _httpResponse;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="NetCoreResponseWrapper"/> class.
        /// </summary>
        /// <param name="httpResponse">The wrapped HTTP response.</param>
        public NetCoreResponseWrapper(HttpResponse httpResponse)
        {
            _httpResponse = httpResponse;
        }

        /// <inheritdoc />
        public void AddHeader(string name, string value)
        {
            // An existing header gets the new value added as a further value alongside its current values.
            if (_httpResponse.Headers.ContainsKey(name))
            {
                _httpResponse.Headers.Append(name, value);
                return;
            }

            _httpResponse.Headers.Add(name, value);
        }
    }
}
