/*
 * Builds a response definition seeded with the request's URI and connection security. When body
 * capture is off, the body bytes start as an empty array rather than null.
 */
using LanlaTra.Model;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Framework.Pipeline.ResponseCapture
{
	public class ResponseDefinitionFactory : IResponseDefinitionFactory
	{
		public ResponseDefinition Create(RequestData requestData, bool shouldCaptureResponseBody)
		{
			var response = new ResponseDefinition
			{
				RequestUrl = requestData.Uri,
				IsSecureConnection = requestData.IsConnectionSecure()
			};

			if (!shouldCaptureResponseBody)
			{
				response.ResponseBodyBytes = new byte[0];
			}

			return response;
		}
	}
}
