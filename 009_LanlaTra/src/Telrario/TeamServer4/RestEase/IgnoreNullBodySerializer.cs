/*
 * RestEase body serializer that sends no content for a null body and otherwise writes JSON
 * omitting null-valued properties.
 */
using System.Net.Http;
using Newtonsoft.Json;
using RestEase;

namespace Telrario.TeamServer4.RestEase
{
	public class IgnoreNullBodySerializer : RequestBodySerializer
	{
		public override HttpContent SerializeBody<T>(T body, RequestBodySerializerInfo info)
		{
			if (body is null)
			{
				return null;
			}

			// A new serializer and settings object are made on every call.
			var jsonSerializer = new JsonRequestBodySerializer();
			jsonSerializer.JsonSerializerSettings = new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore
			};
			return jsonSerializer.SerializeBody(body, info);
		}
	}
}
