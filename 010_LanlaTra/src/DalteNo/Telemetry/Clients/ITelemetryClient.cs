/*
 * Defines the JSON body for measurement submissions, a RestEase interface for posting measurements
 * and exception reports, and a factory that builds that interface. Create picks the base address
 * and sets UserAgent. The [Header] attribute then sends UserAgent with each request made through
 * that client. Both submit methods fill the URL's {path} segment and send the whole collection as
 * one serialized body. AllowAnyStatusCode makes error statuses come back as an HttpResponseMessage
 * instead of an exception, so callers must check the status themselves.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalteNo.Configurations;
using DalteNo.Utilities;
using RestEase;

namespace DalteNo.Telemetry.Clients
{
	#region DTO

	public class SubmitMeasurementPayLoad
	{
		[JsonProperty("timestamp")] public DateTimeOffset Timestamp { get; set; }

		[JsonProperty("instance")] public string Instance { get; set; }

		/// <summary>
		/// Tags and Fields start as empty dictionaries, so a payload built only through the
		/// constructor serializes them as empty objects rather than null.
		/// </summary>
		[JsonProperty("tags")] public IReadOnlyDictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
		[JsonProperty("fields")] public IReadOnlyDictionary<string, decimal> Fields { get; set; } = new Dictionary<string, decimal>();

		public SubmitMeasurementPayLoad(DateTimeOffset timestamp, string instance)
		{
			Timestamp = timestamp;
			Instance = instance;
		}
	}

	#endregion

	public class TelemetryClientFactory : ITelemetryClientFactory
	{
		public static readonly string TelemetryUri = "https://telemetry.dotnet.vendor.example";
		
		private const string FrameworkUserAgent = "JalsaTixAgent";
		private const string CoreUserAgentName = "TelrarioNetCoreAgent";
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IConfiguration _configuration;

		public TelemetryClientFactory(IRuntimeUtil runtimeUtil, IConfiguration configuration)
		{
			_runtimeUtil = runtimeUtil;
			_configuration = configuration;
		}

		public ITelemetryClient Create()
		{
			// Every call builds a new client against agent.dotnet.secret.telemetry_url (the defaults
			// point it at this machine), or TelemetryUri where that setting is empty.
			var url = _configuration.GetStringValue(telrario.agent_dotnet_secret_telemetry_url);
			var client = RestClient.For<ITelemetryClient>(string.IsNullOrEmpty(url) ? TelemetryUri : url);
			client.UserAgent = GetUserAgent();
			return client;
		}

		private string GetUserAgent()
		{
			// The value is the runtime-specific name plus the agent version, e.g.
			// "TelrarioNetCoreAgent/" followed by VersionUtil.CurrentVersion.
			var clientName = _runtimeUtil.NetCore ? CoreUserAgentName : FrameworkUserAgent;
			return $"{clientName}/{VersionUtil.CurrentVersion}";
		}
	}
	
	public interface ITelemetryClient
	{
		/// <summary>
		/// The value set here goes out as the User-Agent header on every call made through this
		/// client instance.
		/// </summary>
		[Header("User-Agent")]
		string UserAgent { get; set; }

		/// <summary>
		/// The [Path] argument replaces {path}, so one method covers every metrics sub-route.
		/// </summary>
		[Post("api/v1/telemetry/metrics/{path}")]
		[AllowAnyStatusCode]
		Task<HttpResponseMessage> SubmitMeasurement([Path] string path, [Body(BodySerializationMethod.Serialized)] IReadOnlyCollection<SubmitMeasurementPayLoad> measurements, CancellationToken cancellationToken = default);

		[Post("api/v1/telemetry/exceptions/{path}")]
		[AllowAnyStatusCode]
		Task<HttpResponseMessage> SubmitExceptionReports([Path] string path, [Body(BodySerializationMethod.Serialized)] IReadOnlyCollection<SubmitExceptionReportPayLoad> reports, CancellationToken cancellationToken = default);
	}
}
