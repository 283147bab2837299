using System.Runtime.Serialization;
using DalteNo.Policy.Dataflow;
using System;

namespace DalteNo.TeamServerMessages.Finding.Event
{
	/// <summary>
	/// This class represents information about the subject object in an event.
	/// </summary>
	[DataContract]
	public class EventSourceDTM
	{
		/** Where in the request the input came from. */
		/// <summary>
		/// original information about where the input entered, such as header=myHeader
		/// </summary>
		[DataMember(Name = "sourceType")]
		public string SourceType { get; set; }

		/** The actual name of the input's source, like a specific header name. */
		/// <summary>
		/// the name item to match the type, such as the header name.
		/// </summary>
		[DataMember(Name = "sourceName")]
		public string SourceName { get; set; }

		/// <summary>
		/// Both fields start empty rather than null so that a source built without arguments still
		/// serializes with string values.
		/// </summary>
		public EventSourceDTM() {
			SourceType = "";
			SourceName = "";
		}

		/// <summary>
		/// A null source name becomes an empty string, and the type goes through the same mapping
		/// the server expects.
		/// </summary>
		public EventSourceDTM(InputOriginSourceType type, string sourceName) {
			SourceType = InputOriginSourceToTeamServer(type);
			SourceName = sourceName ?? "";
		}

		/// <summary>
		/// Convert the source to the string expected by Team Server
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static string InputOriginSourceToTeamServer(InputOriginSourceType type) {
			// Each case returns the enum member's own name, so a renamed enum member still maps to
			// the old server string until this switch is changed.
			switch(type) {
					case InputOriginSourceType.UNKNOWN: {
							return "UNKNOWN";
						}
					case InputOriginSourceType.BODY: {
							return "BODY";
						}
					case InputOriginSourceType.COOKIE: {
							return "COOKIE";
						}
					case InputOriginSourceType.COOKIE_KEY: {
							return "COOKIE_KEY";
						}
					case InputOriginSourceType.HEADER: {
							return "HEADER";
						}
					case InputOriginSourceType.HEADER_KEY: {
							return "HEADER_KEY";
						}
					case InputOriginSourceType.PARAMETER: {
							return "PARAMETER";
						}
					case InputOriginSourceType.PARAMETER_KEY: {
							return "PARAMETER_KEY";
						}
					case InputOriginSourceType.SERVER_VARIABLE: {
							return "SERVER_VARIABLE";
						}
					case InputOriginSourceType.TAINTED_DATABASE: {
							return "TAINTED_DATABASE";
						}
					case InputOriginSourceType.URI: {
							return "URI";
						}
					case InputOriginSourceType.WEBSOCKET: {
							return "WEBSOCKET";
						}
					case InputOriginSourceType.OTHER: {
							return "OTHER";
						}
					case InputOriginSourceType.QUERYSTRING: {
							return "QUERYSTRING";
						}
					case InputOriginSourceType.BROKER_MESSAGE: {
							return "BROKER_MESSAGE";
						}
					case InputOriginSourceType.RPC_MESSAGE: {
							return "RPC_MESSAGE";
						}
					// A value not listed here maps to an empty string rather than throwing, so a
					// newly added source type is sent empty until a case is added for it.
					default: {
							return "";
						}
				}
		}
	}
}
