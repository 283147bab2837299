using System;
using System.Net.Http;
using System.Web;
using System.Web.Hosting;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.AspNet.Model.Http;

namespace LanlaTra.AspNet.Pipeline.ResponseCapture
{
  public class ResponseDefinitionFactory : IResponseDefinitionFactory
  {
    private const string XForwardedProtoHeaderName = "X-Forwarded-Proto";

    /// <summary>
    /// Each call creates a new RequestId, so two definitions made for the same request will not
    /// share an id.
    /// </summary>
    public ResponseDefinition Create(HttpRequestBase httpRequest, RequestData requestData, bool shouldCaptureResponseBody, RequestWrapper requestWrapper)
		{
      var responseDefinition = new ResponseDefinition();

      populateResponseDefinitionRequestData(responseDefinition, requestData);
      responseDefinition.RequestUrl = requestWrapper.FullUrl;
			responseDefinition.RequestId = Guid.NewGuid();
			responseDefinition.IsSecureConnection = IsConnectionSecure(httpRequest);

      // With body capture off the bytes start as an empty array rather than null.
      if (shouldCaptureResponseBody == false)
      {
        responseDefinition.ResponseBodyBytes = Array.Empty<byte>();
      }

      return responseDefinition;
    }

    private void populateResponseDefinitionRequestData(ResponseDefinition responseDef, RequestData requestData)
    {
      responseDef.RequestMethod = requestData.Method;
      responseDef.RequestVersion = requestData.Version;
    }

		/// <summary>
		/// Determines if Telrario thinks an incoming request is over HTTPS, checks either the default IsSecureConnection property, and if this
		/// assessment is false, checks for a X-Forwarded-Proto header
		/// </summary>
		/// <remarks>The X-Forwarded-Proto header is added by many types of proxies and for many reasons, and Telrario will respect some of its values.</remarks>
		/// <param name="httpRequest">the incoming HTTP Request</param>
		private bool IsConnectionSecure(HttpRequestBase httpRequest)
		{
			// The platform's own flag wins; the forwarded header is only consulted when it reports
			// an insecure connection.
			if (httpRequest.IsSecureConnection)
			{
				return true;
			}

			// Header values may contain multiple values which are separated by commas, like so:
			//     x-forwarded-proto: https, http
			// When multiple header values are specified, the first entry within the list is the primary one.
			var headerValue = httpRequest.Headers?.GetValues(XForwardedProtoHeaderName);

			const int XForwardedProtoIndex = 0;

			// A missing header, an empty value list or a null first value all count as not secure.
			if (headerValue is null 
				|| (headerValue.Length > XForwardedProtoIndex is false)
				|| headerValue[XForwardedProtoIndex] is null)
			{
				return false;
			}

			// Splitting into at most two parts keeps only the text before the first comma, so
			// "https, http" gives "https".
			var valueSubstring = headerValue[XForwardedProtoIndex].Split(HeaderValueSeparatorChars, 2)[XForwardedProtoIndex];

			// The comparison ignores case and surrounding spaces, so " HTTPS " counts as secure,
			// while values such as "wss" do not.
			var isValueHttps = string.Equals("https", valueSubstring?.Trim(), StringComparison.OrdinalIgnoreCase);

			return isValueHttps;
		}

		private static readonly char[] HeaderValueSeparatorChars = new char[] { ',' };
	}
}
