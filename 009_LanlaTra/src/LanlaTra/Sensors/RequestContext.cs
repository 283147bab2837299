/*
 * Holds everything gathered about one HTTP request and turns it into a masked HttpRequestDTM for
 * reporting. The constructor captures the request line, header and parameter maps, activity and
 * protect/CSRF contexts. Sensors then fill in the body through SetBody or SetBodyBytes, record
 * logged findings, and ask ShouldFindingBeIgnoredForRequest whether a finding should be
 * suppressed. CreateHttpRequestDTMFromContext reads the stored fields and runs headers, cookies,
 * body, query string and parameters through an IDataMaskingManager before they leave the request.
 * Shared state such as the findings set, the attempt counter and the deadzone id is touched
 * through concurrent collections or Interlocked calls.
 */
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using TeamServerMessages = DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors
{
	#region RequestContext

	public class RequestContext
	{
		#region Private Fields

		/// <summary>
		/// Guards only the lazy creation of loggedTelrarioFindings; adds and clears go through the
		/// ConcurrentDictionary itself.
		/// </summary>
		private readonly object findingsLock = new object();
		/// <summary>
		/// Used as a set: only the keys matter, and every value is false.
		/// </summary>
		private ConcurrentDictionary<string, bool> loggedTelrarioFindings;

		private readonly ProtectContext protectContext;
		private string method;
		private int port;
		private string protocol;
		private string version;
		private string uri;
		private string queryString;
		private RequestActivity activity;
		private ConcurrentDictionary<string, List<string>> parameters;
		private ConcurrentDictionary<string, List<string>> headers;
		private ConcurrentDictionary<string, object> supplementalData;

		public const int MaxBodySizeInBytes = 78000;
		/// <summary>
		/// Character limit for the string body kept by SetBody; longer bodies are cut to this
		/// length and get a trailing "...".
		/// </summary>
		private int maxBodySize = 4096;
		private string body;
		private byte[] bodyBytes;
		/// <summary>
		/// Shared by SetBody and SetBodyBytes, so whichever first stores a non-empty value wins and
		/// every later call is ignored.
		/// </summary>
		private bool bodySet;
		private bool hasFormContentType;

		private CsrfContext csrfContext;

		// The RequestContext is sometimes reset at multiple levels in the same request so we keep track of how many times a request finding is reported
		private int requestFindingAttempts;

		// Some rules are reported again after they're logged, so we keep track of them and filter out repeats
		bool reportedBadMac;
		bool reportedValidationControlDisabled;
		private static readonly string[] EmptyFindingArray = new string[0];
		private string contentType;
		private const int RequestFindingRetryLimit = 25;
		/// <summary>
		/// Zero until SetDeadzoneId is called, so CheckDeadzoneId(0) is true on a fresh context.
		/// </summary>
		private long deadzoneId = 0L;

		#endregion

		#region Constructor

		/// <summary>
		/// For Testing Use
		/// </summary>
		[Obsolete("Used for Testing.")]
		public RequestContext()
		{
			// Sets only the protect and CSRF contexts; the maps, request line fields and activity
			// keep their default values.
			protectContext = new ProtectContext();
			CsrfContext = new CsrfContext();
		}

		public RequestContext(
			string method,
			int port,
			string protocol,
			string version,
			string uri,
			string queryString,
			ConcurrentDictionary<string, List<string>> parameters,
			ConcurrentDictionary<string, List<string>> headers,
			ConcurrentDictionary<string, object> supplementalData,
			RequestActivity activity,
			ProtectContext protectContext,
			CsrfContext csrfContext)
		{
			Method = method;
			Port = port;
			Protocol = protocol;
			Version = version;
			Uri = uri;
			QueryString = queryString;
			this.parameters = parameters;
			// Headers is the only argument checked for null, because GetHeaderValue and the DTM
			// builder dereference it directly.
			this.headers = headers ?? throw new ArgumentNullException(nameof(headers));
			SupplementalData = supplementalData;
			Activity = activity;
			this.protectContext = protectContext;
			CsrfContext = csrfContext;
		}

		#endregion

		#region Public Properties

		public ProtectContext ProtectContext
		{
			get { return protectContext; }
		}

		public string Method
		{
			get { return method; }
			private set { method = value; }
		}

		public int Port
		{
			get { return port; }
			private set { port = value; }
		}

		public string Protocol
		{
			get { return protocol; }
			private set { protocol = value; }
		}

		public string Version
		{
			get { return version; }
			private set { version = value; }
		}

		public string Uri
		{
			get { return uri; }
			private set { uri = value; }
		}

		public string QueryString
		{
			get { return queryString; }
			private set { queryString = value; }
		}

		public RequestActivity Activity
		{
			get { return activity; }
			private set { activity = value; }
		}

		public IEnumerable<KeyValuePair<string, List<string>>> Parameters
		{
			get { return parameters; }
		}

		public IEnumerable<KeyValuePair<string, List<string>>> Headers
		{
			get { return headers; }
		}

		public ConcurrentDictionary<string, object> SupplementalData
		{
			get { return supplementalData; }
			private set { supplementalData = value; }
		}

		public string Body
		{
			get { return body; }
			private set { body = value; }
		}

		public byte[] BodyBytes
		{
			get { return bodyBytes; }
			private set { bodyBytes = value; }
		}

		public bool BodySet
		{
			get { return bodySet; }
			private set { bodySet = value; }
		}

		public bool HasFormContentType
		{
			get { return hasFormContentType; }
			set { hasFormContentType = value; }
		}

		public CsrfContext CsrfContext { get => csrfContext; set => csrfContext = value; }

		public void SetBody(string body)
		{
			if (!BodySet)
			{
				// A null or empty body leaves BodySet false, so a later call can still supply the
				// body.
				if (!string.IsNullOrEmpty(body))
				{
					// Example: a 5000-character body becomes its first 4096 characters plus "...",
					// 4099 characters in all.
					Body = body.Length > maxBodySize
						? $"{body.Substring(0, maxBodySize)}..."
						: body;

					BodySet = true;
				}
			}
		}

		public void SetBodyBytes(byte[] postData)
		{
			if (!BodySet)
			{
				// An empty array still counts as set; only null is skipped.
				if (postData != null)
				{
					BodyBytes = postData;

					BodySet = true;
				}
			}
		}

		public string[] LoggedFindings
		{
			// Returns a new snapshot array of the keys, or the shared empty array if nothing was
			// ever logged.
			get { return loggedTelrarioFindings?.Keys?.ToArray() ?? EmptyFindingArray; }
		}

		public void LogTelrarioFinding(string finding)
		{
			if (loggedTelrarioFindings == null)
			{
				lock (findingsLock)
				{
					if (loggedTelrarioFindings == null)
					{
						loggedTelrarioFindings = new ConcurrentDictionary<string, bool>();
					}
				}
			}

			// TryAdd makes a repeated finding a no-op, so each finding name appears once.
			loggedTelrarioFindings.TryAdd(finding, false);
		}

		public void ClearLoggedFindings()
		{
			// Clear is locked internally, so no need to lock here.
			this.loggedTelrarioFindings?.Clear();
		}

		public bool ShouldFindingBeIgnoredForRequest(FindingSensors finding)
		{
			// Every call counts, including calls that return true for a repeat below.
			Interlocked.Increment(ref requestFindingAttempts);

			if (finding.RuleId == "request-validation-control-disabled")
			{
				if (reportedValidationControlDisabled)
				{
					return true;
				}
				// The flag is set before the retry limit check, so a first report made past the
				// limit still marks the rule as reported.
				reportedValidationControlDisabled = true;
			}

			if (finding.RuleId == "crypto-bad-mac")
			{
				if (reportedBadMac)
				{
					return true;
				}
				reportedBadMac = true;
			}

			// The counter is incremented before this check, so calls 1 to 25 can pass and the 26th
			// and later calls are always ignored.
			if (requestFindingAttempts > RequestFindingRetryLimit)
			{
				return true;
			}

			return false;
		}

		public string GetHeaderValue(string headerName)
		{
			// Name matching follows the comparer the map was built with; CreateForTesting uses a
			// case-insensitive one.
			if (this.headers.TryGetValue(headerName, out List<string> values))
			{
				if (values.Count == 1)
				{
					return values[0];
				}
				// Multiple values are joined without spaces, so ["a","b"] becomes "a,b"; an absent
				// header returns null.
				return string.Join(",", values.ToArray());
			}
			return null;
		}

		public List<string> GetParameterValues(string parameterName)
		{
			// Returns the stored list itself, so changes made by the caller alter the context's
			// parameters.
			if (this.parameters.TryGetValue(parameterName, out List<string> values))
			{
				return values;
			}
			return null;
		}

		public List<string> AddParameters(string name, string val)
		{
			if (!string.IsNullOrEmpty(name))
			{
				// A new name gets a one-item list; an existing name gets val appended only if that
				// exact string is not already present. The stored list is returned, and a null or
				// empty name adds nothing and returns null.
				return this.parameters.AddOrUpdate(
					name,
					new List<string> { val },
					(x, y) =>
				{
					if (!y.Contains(val))
					{
						y.Add(val);
					}
					return y;
				});
			}
			return null;
		}


		public string ContentType
		{
			get
			{
				// The header is read once and cached; if it is absent the null result is not
				// cached, so the lookup repeats on each access.
				if (string.IsNullOrEmpty(contentType))
				{
					contentType = GetHeaderValue("Content-Type");
				}
				return contentType;
			}
		}

		public bool DoesHeaderHaveFormContentType()
		{
			// Matches "multipart/form-data" anywhere in the value, ignoring case, and does not
			// update HasFormContentType.
			return
				!string.IsNullOrEmpty(ContentType) &&
				ContentType.IndexOf("multipart/form-data", StringComparison.OrdinalIgnoreCase) >= 0;
		}


		/// <summary>
		/// Sets the reported Dead Zone ID for an http request
		/// </summary>
		/// <param name="deadzoneId"></param>
		public void SetDeadzoneId(long deadzoneId)
		{
			// Interlocked keeps the 64-bit write atomic, so a reader on another thread never sees
			// a half-written id.
			Interlocked.Exchange(ref this.deadzoneId, deadzoneId);
		}

		/// <summary>
		/// Checks if a deadzone Id matches with the reported deadzone Id of the http request
		/// </summary>
		/// <param name="deadzoneId"></param>
		/// <returns></returns>
		public bool CheckDeadzoneId(long deadzoneId)
		{
			return Interlocked.Read(ref this.deadzoneId) == deadzoneId;
		}


		#endregion

		#region DataMasking

		/// <summary>
		/// Activity must be set, since both Framework and SupplementalData are read from it.
		/// </summary>
		public HttpRequestDTM CreateHttpRequestDTMFromContext(
			AppInfo application,
			IDataMaskingManager dataMaskingManager,
			UserInputDTM userInput)
		{
			var httpRequest = new HttpRequestDTM
			{
				Headers = CreateSerializableMapFromHttpRequest(headers, dataMaskingManager, userInput, UserInputType.HEADER),
				Body = GetBody(dataMaskingManager, userInput),
				Method = Method,
				Port = Port,
				Protocol = Protocol,
				Uri = Uri,
				NormalizedUri = UrlUtil.NormalizeURI(Uri),
				Querystring = GetQueryString(dataMaskingManager, userInput),
				Parameters = CreateSerializableMapFromHttpRequest(parameters, dataMaskingManager, userInput, UserInputType.PARAMETER_VALUE),
				Version = Version,
				ServerVersionInfo = "",
				ContextPath = application.VirtualPath,
				Framework = Activity.Framework
			};

			// The observed route signature is copied only when the activity has recorded one;
			// otherwise the DTM field stays unset.
			if (Activity.SupplementalData.TryGetValue(FindingProperties.ObservedRouteSignature, out string observedRouteSignature))
			{
				httpRequest.ObservedRouteSignature = observedRouteSignature;
			}

			return httpRequest;
		}

		private string GetBody(IDataMaskingManager dataMasker, UserInputDTM userInput)
		{
			var body = this.GetBodyAsString();

			// Falls back to the unmasked body text when the masker reports that nothing needs
			// masking.
			return dataMasker.TryGetMaskedRequestBody(body, ContentType, userInput, out string maskedBody)
				? maskedBody
				: body;
		}

		private string GetQueryString(IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
		{
			return dataMaskingManager.TryGetMaskedQueryString(QueryString, userInput, out var queryString)
				? queryString
				: QueryString;
		}

		private static SerializableDictionary<string, List<string>> CreateSerializableMapFromHttpRequest(
			ConcurrentDictionary<string, List<string>> values,
			IDataMaskingManager dataMasker,
			UserInputDTM userInput,
			UserInputType userInputType)
		{
			var map = new SerializableDictionary<string, List<string>>();

			// Iterates a snapshot of the keys, and TryGetValue skips any entry removed in the
			// meantime.
			foreach (var name in values.Keys)
			{
				if (!values.TryGetValue(name, out List<string> val)) continue;

				// Cookie headers are masked one cookie string at a time instead of by header name.
				if (userInputType == UserInputType.HEADER &&
					string.Equals("Cookie", name, StringComparison.OrdinalIgnoreCase))
				{
					map[name] = val.Select(x => MaskCookie(x, dataMasker, userInput)).ToList();
					continue;
				}

				// When a name is masked, every value is replaced by the same masked string and the
				// count is kept, so ["x","y"] becomes [m, m]. Unmasked names reuse the original
				// list instance.
				map[name] = dataMasker.TryGetMaskedValue(name, userInput, userInputType, out string maskedValue)
					? val.Select(x => maskedValue).ToList()
					: val;
			}

			return map;
		}

		public static RequestContext CreateForTesting(
			string method,
			string absoluteUri,
			Dictionary<string, string> headers = null,
			Dictionary<string, string> parameters = null)
		{
			var uri = new Uri(absoluteUri);
			var queryString = string.Empty;
			if (uri.Query.Length > 1)
			{
				queryString = uri.Query.Substring(1);
			}

			var parameterMap = new ConcurrentDictionary<string, List<string>>(
				StringComparer.OrdinalIgnoreCase);
			if (parameters != null)
			{
				foreach (var nameValue in parameters)
				{
					// The source Dictionary has unique keys, but the case-insensitive map merges
					// keys that differ only in case; the first one kept wins.
					parameterMap.GetOrAdd(nameValue.Key, a => new List<string> { nameValue.Value });
				}
			}
			var headerMap = new ConcurrentDictionary<string, List<string>>(
				StringComparer.OrdinalIgnoreCase);
			if (headers != null)
			{
				foreach (var nameValue in headers)
				{
					headerMap.GetOrAdd(nameValue.Key, a => new List<string> { nameValue.Value });
				}
			}
			var supplementalData = new ConcurrentDictionary<string, object>();
			var activity = RequestActivity.CreateActivity(method, uri.LocalPath);


			// The port comes from Uri, which supplies the scheme's default when none is written,
			// for example 80 for http; the version is fixed at "1.1".
			return new RequestContext(
				method: method,
				port: uri.Port,
				protocol: uri.Scheme,
				version: "1.1",
				uri: uri.LocalPath,
				queryString: queryString,
				parameters: parameterMap,
				headers: headerMap,
				supplementalData: supplementalData,
				activity: activity,
				protectContext: new ProtectContext(),
				csrfContext: new CsrfContext());
		}

		private static string MaskCookie(
			string cookie,
			IDataMaskingManager dataMaskingManager,
			UserInputDTM userInput)
		{
			// Returns the original cookie string when the masker declines to mask it.
			return dataMaskingManager.TryGetMaskedCookieHeader(cookie, userInput, out string maskedCookie)
				? maskedCookie
				: cookie;
		}
		#endregion
	}
	#endregion
}
