/*
 * Converts an EventSourceDTO into the name and type strings sent as JSON. The constructor copies
 * the source name directly and turns the enum into text through GetTypeString. That method is the
 * only place the wire spelling of each source type is decided.
 */
using DalteNo.SensorsMessages;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
	public class EventSource
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		/// <summary>
		/// Requires a non-null model: a null argument throws on the first member access, before any
		/// property is set.
		/// </summary>
		public EventSource(EventSourceDTO model)
		{
			Name = model.SourceName;
			Type = GetTypeString(model.SourceType);
		}

		/// <summary>
		/// Uses an explicit switch rather than Enum.ToString. Each listed member returns its own
		/// name; for example, EventSourceType.COOKIE_KEY yields "COOKIE_KEY". Any member not
		/// listed, or an out-of-range integer cast to the enum, yields "OTHER" instead of its name
		/// or number. A new enum member therefore reports as OTHER until a case is added here.
		/// </summary>
		private string GetTypeString(EventSourceType type)
		{
			switch (type)
			{
				case EventSourceType.BODY:
					return "BODY";
				case EventSourceType.CANARY_DATABASE:
					return "CANARY_DATABASE";
				case EventSourceType.COOKIE:
					return "COOKIE";
				case EventSourceType.COOKIE_KEY:
					return "COOKIE_KEY";
				case EventSourceType.HEADER:
					return "HEADER";
				case EventSourceType.HEADER_KEY:
					return "HEADER_KEY";
				case EventSourceType.JMS_MESSAGE:
					return "JMS_MESSAGE";
				case EventSourceType.JWS_MESSAGE:
					return "JWS_MESSAGE";
				case EventSourceType.MATRIX_PARAMETER:
					return "MATRIX_PARAMETER";
				case EventSourceType.MULTIPART:
					return "MULTIPART";
				case EventSourceType.MULTIPART_CONTENT_DATA:
					return "MULTIPART_CONTENT_DATA";
				case EventSourceType.MULTIPART_FILE_NAME:
					return "MULTIPART_FILE_NAME";
				case EventSourceType.MULTIPART_FORM_DATA:
					return "MULTIPART_FORM_DATA";
				case EventSourceType.MULTIPART_HEADER:
					return "MULTIPART_HEADER";
				case EventSourceType.MULTIPART_HEADER_KEY:
					return "MULTIPART_HEADER_KEY";
				case EventSourceType.MULTIPART_PARAMETER:
					return "MULTIPART_PARAMETER";
				case EventSourceType.MULTIPART_PARAMETER_KEY:
					return "MULTIPART_PARAMETER_KEY";
				case EventSourceType.MULTIPART_PART_NAME:
					return "MULTIPART_PART_NAME";
				case EventSourceType.PARAMETER:
					return "PARAMETER";
				case EventSourceType.PARAMETER_KEY:
					return "PARAMETER_KEY";
				case EventSourceType.PATH_PARAMETER:
					return "PATH_PARAMETER";
				case EventSourceType.QUERYSTRING:
					return "QUERYSTRING";
				case EventSourceType.RABBITMQ_MESSAGE:
					return "RABBITMQ_MESSAGE";
				case EventSourceType.RMI_MESSAGE:
					return "RMI_MESSAGE";
				case EventSourceType.RPC_MESSAGE:
					return "RPC_MESSAGE";
				case EventSourceType.SERVER_VARIABLE:
					return "SERVER_VARIABLE";
				case EventSourceType.SESSION_ID:
					return "SESSION_ID";
				case EventSourceType.SOCKET:
					return "SOCKET";
				case EventSourceType.TAINTED_DATABASE:
					return "TAINTED_DATABASE";
				case EventSourceType.URI:
					return "URI";
				case EventSourceType.WEBSERVICE_BODY:
					return "WEBSERVICE_BODY";
				case EventSourceType.WEBSERVICE_HEADER:
					return "WEBSERVICE_HEADER";
				case EventSourceType.WEBSOCKET:
					return "WEBSOCKET";
				// The catch-all keeps Type non-null for every input value.
				default:
					return "OTHER";
			}
		}
	}
}
