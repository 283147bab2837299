/*
 * Asks the team server whether a newer .NET agent exists than the given version, using a GET with
 * no preflight. Only a 200 reply carries a body; 304 and 404 also count as success but leave the
 * body unset.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telrario.TeamServer.Requests
{
	public class VersionRequest : TeamServerBaseRequest
	{
		private readonly string _version;

		public override string ServicePath => $"/Telrario/s/api/dotnet/newer/{_version}";

		public override HttpRequestMethod HttpVerb => HttpRequestMethod.Get;

		public override bool RequiresPreflight => false;

		/// <summary>
		/// Server and application are passed as null, so this request carries no server info or
		/// application.
		/// </summary>
		public VersionRequest(string version)
			: base(null, null)
		{
			_version = version;
		}

		public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
		{
			var serverResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

			if (response.StatusCode == HttpStatusCode.OK)
			{
				serverResponse.Status = ResponseStatus.Success;
				var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				serverResponse.ResponseBody = responseString;
			}
			else if (response.StatusCode == HttpStatusCode.NotModified)
			{
				serverResponse.Status = ResponseStatus.Success;
			}
			else if (response.StatusCode == HttpStatusCode.NotFound)
			{
				serverResponse.Status = ResponseStatus.Success;
			}

			return serverResponse;
		}
	}
}
