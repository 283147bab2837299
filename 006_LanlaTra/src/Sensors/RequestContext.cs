using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Model;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Shared.DataMasking;

namespace LanlaTra.Sensors
{
	/// <summary>
	/// This class contains the various bits of data we gather from the host environment to forward on to the server.
	/// </summary>
	/// <example>
	/// An instance of this class will typically populated for each HTTP request handled by the system.
	/// </example>
	public class RequestContext
	{
		/// <summary>
		/// Shared empty result for LoggedFindings so callers never get null and no array is
		/// allocated when nothing was logged.
		/// </summary>
		private static readonly string[] EMPTY_LIST = new string[0];
		/// <summary>
		/// Ceiling checked in ShouldFindingBeIgnoredForRequest: the first 25 findings pass the
		/// count test, the 26th and later are ignored.
		/// </summary>
		private const int MAX_FINDINGS_PER_REQUEST = 25;
		/// <summary>
		/// Public size limit in bytes; SetBody truncates against the separate per-instance
		/// character limit instead.
		/// </summary>
		public const int MaxBodySizeInBytes = 78_000;
		private readonly object _loggedTelrarioFindingsLock = new object();
		/// <summary>
		/// Created lazily on first LogTelrarioFinding; the bool value carries no meaning, only the
		/// keys are used as a set.
		/// </summary>
		private ConcurrentDictionary<string, bool> _loggedTelrarioFindings;
		private ConcurrentDictionary<string, List<string>> _parameters;
		private ConcurrentDictionary<string, List<string>> _headers;
		// Limit rule evaluation / reporting for race conditions
		private int _findingsCount = 0;
		private bool _requestValidationDisabledFindingWasSeen = false;
		private bool _cryptoBadMacFindingWasSeen = false;
		/// <summary>
		/// Character cap for a string body; a 5000-character body is stored as its first 4096
		/// characters plus "...".
		/// </summary>
		private int _maxRequestBodyLength = 4096;

		// Used to check if it is a Form content type.  Protected, does not need to be sanitized.
		private string _contentType;

		/// <summary>
		/// Read and written only through Interlocked so a 64-bit id is never seen half-written by
		/// another thread.
		/// </summary>
		private long _currentDeadzoneId;

		/// <summary>
		/// For testing only
		/// </summary>
		[Obsolete("Used for Testing.")]
		public RequestContext()
		{
			ProtectContext = new ProtectContext();
			CsrfContext = new CsrfContext();
		}

		/// <summary>
		/// Constructs a new RequestContext.
		/// </summary>
		/// <param name="method">The HTTP method being used in the request</param>
		/// <param name="port">The port for the request</param>
		/// <param name="protocol">The protocol being used in the request</param>
		/// <param name="version">The version of the request</param>
		/// <param name="uri">The URI being accessed</param>
		/// <param name="queryString">The query string for the request</param>
		/// <param name="parameters">The request parameters</param>
		/// <param name="headers">The request headers</param>
		/// <param name="supplementalData">Additional data related to the request</param>
		/// <param name="activity">An Activity instance representing the request</param>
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
			_parameters = parameters;
			// Headers are required because GetHeaderValue and masking read them without a null
			// check; parameters are not checked here.
			_headers = headers ?? throw new ArgumentNullException(nameof(headers));

			this.SupplementalData = supplementalData;
			this.Activity = activity;
			this.ProtectContext = protectContext;
			this.CsrfContext = csrfContext;
		}

		public ProtectContext ProtectContext { get; }

		/// <summary>
		/// The HTTP method used in the request.
		/// </summary>
		public string Method { get; private set; }

		/// <summary>
		/// The HTTP port used in the request.
		/// </summary>
		public int Port { get; private set; }

		/// <summary>
		/// The HTTP protocol used in the request.
		/// </summary>
		public string Protocol { get; private set; }

		/// <summary>
		/// The HTTP version used in the request.
		/// </summary>
		public string Version { get; private set; }

		/// <summary>
		/// The URI used in the request.
		/// </summary>
		public string Uri { get; private set; }

		/// <summary>
		/// The query string for the request.
		/// </summary>
		public string QueryString { get; private set; }

		/// <summary>
		/// Activity for the current request. This identifies controller, action and area names if available by the
		/// host framework.
		/// Activity instance lives for the entire duration of the request and it is a shared object that gets populated
		/// progressively as sensors signal activity changes.
		/// </summary>
		public RequestActivity Activity { get; private set; }

		/// <summary>
		/// The request's parameters.
		/// </summary>
		public IEnumerable<KeyValuePair<string, List<string>>> Parameters => _parameters;

		/// <summary>
		/// The request's headers.
		/// </summary>
		public IEnumerable<KeyValuePair<string, List<string>>> Headers => _headers;

		/// <summary>
		/// Additional data about the request.
		/// </summary>
		public ConcurrentDictionary<string, object> SupplementalData { get; private set; }

		/// <summary>
		/// Request body if available
		/// </summary>
		public string Body { get; private set; }

		/// <summary>
		/// Request body as a set of raw bytes if no string is available
		/// </summary>
		public byte[] BodyBytes { get; private set; }

		/// <summary>
		/// True once either SetBody or SetBodyBytes stored a value; the first non-empty body wins
		/// and later calls are ignored.
		/// </summary>
		public bool BodySet { get; private set; }

		public bool HasFormContentType { get; set; }

		/// <summary>
		/// context used to be able to detect csrf tokens
		/// </summary>
		public CsrfContext CsrfContext { get; set; }

		/// <summary>
		/// Sets the request body as supplied.
		/// </summary>
		/// <param name="body">The request body</param>
		public void SetBody(string body)
		{
			// The body is write-once; a second call never replaces an already stored string or
			// byte body.
			if (BodySet)
			{
				return;
			}
			// A null or empty string leaves BodySet false, so a later SetBodyBytes can still
			// supply the body.
			if (!string.IsNullOrEmpty(body))
			{
				Body = body?.Length > _maxRequestBodyLength ? body.Substring(0, _maxRequestBodyLength) + "..." : body;
				BodySet = true;
			}
		}

		public void SetBodyBytes(byte[] postData)
		{
			if (BodySet)
			{
				return;
			}
			// An empty but non-null array still marks the body as set, although GetBodyAsString
			// then returns null.
			if (postData != null)
			{
				BodyBytes = postData;
				BodySet = true;
			}
		}

		public string[] LoggedFindings => _loggedTelrarioFindings?.Keys?.ToArray() ?? EMPTY_LIST;

		public void LogTelrarioFinding(string finding)
		{
			//Code analysts recommend we can use a double locking pattern here
			//We start off in a locked free world initilize if needed and then
			//get a lock on it an initilize it.
			if (_loggedTelrarioFindings == null)
			{
				// Double-checked creation so concurrent first calls share one dictionary and no
				// finding is lost to a replaced instance.
				lock (_loggedTelrarioFindingsLock)
				{
					if (_loggedTelrarioFindings == null)
					{
						_loggedTelrarioFindings = new ConcurrentDictionary<string, bool>();
					}
				}
			}
			// TryAdd makes duplicates a no-op, so each finding string is recorded once per
			// request.
			_loggedTelrarioFindings.TryAdd(finding, false);// Dictonary<Findign,value> where vlue doesn't mean anything
		}

		/// <summary>
		/// Clears all the saved logged findings. This should be called only by the TelrarioMonitoring helper class
		/// </summary>
		public void ClearLoggedFindings()
		{
			// do NOT set to null! You are recreating the _loggedTelrarioFindings instance and causing it to be unsynchronized
			// with anything referring to it.
			_loggedTelrarioFindings?.Clear();
		}

		/// <summary>
		/// Check if a finding should be reported for the current request.
		/// This looks for redundant findings and will increse a counter to limit the
		/// total number of findings per request
		/// </summary>
		/// <param name="finding">the finding</param>
		/// <returns>true if this finding should be ignored</returns>
		public bool ShouldFindingBeIgnoredForRequest(FindingSensors finding)
		{
			// Every call counts, including duplicates that are ignored below, so repeated findings
			// also use up the per-request budget.
			Interlocked.Increment(ref _findingsCount); // This limits the number of findings for this request

			// The seen flags are plain bools, not interlocked; two concurrent first calls can both
			// pass this check.
			if (finding.RuleId == "request-validation-control-disabled")
			{
				// This filters out duplicates within the same request
				if (_requestValidationDisabledFindingWasSeen)
				{
					return true;
				}
				_requestValidationDisabledFindingWasSeen = true;
			}

			if (finding.RuleId == "crypto-bad-mac")
			{
				// This filters out duplicates within the same request
				if (_cryptoBadMacFindingWasSeen)
				{
					return true;
				}
				_cryptoBadMacFindingWasSeen = true;
			}

			// Finding should be ignored if we have already had too many findings in this request
			if (_findingsCount > MAX_FINDINGS_PER_REQUEST)
			{
				return true;
			}

			return false;   // Do not ignore this finding
		}

		/// <summary>
		/// Returns the header's value if contained within the request or null.
		/// </summary>
		/// <param name="headerName">The name of the header value</param>
		/// <returns>The request header's value or null.</returns>
		public string GetHeaderValue(string headerName)
		{
			if (_headers.TryGetValue(headerName, out List<string> val))
			{
				// Several values under one name are joined with commas, e.g. ["a","b"] gives
				// "a,b".
				if (val.Count == 1)
				{
					return val[0];
				}
				else
				{ // even though multiple headers with same name is abnormal,
				  // we can attempt to handle that here... despite not knowing exactly how
				  // it would be used ('accept' headers?).
					return string.Join(",", val.ToArray());
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the parameter's value if contained within the request or null.
		/// </summary>
		/// <param name="parameterName">The name of the parameter</param>
		/// <returns>The parameter's value or null.</returns>
		public List<string> GetParameterValues(string parameterName)
		{
			// Returns the stored list itself, so changes by the caller alter the context's
			// parameters.
			if (_parameters.TryGetValue(parameterName, out List<string> val))
			{
				return val;
			}
			return null;
		}

		/// <summary>
		/// Add a parameter name and value. This will not update the query string.
		/// </summary>
		/// <param name="name">The same of the parameter.</param>
		/// <param name="val">The value of the parameter.</param>
		/// <returns>A list of strings containing zero or more parameter names.</returns>
		public List<string> AddParameters(string name, string val)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}

			// A new name gets a one-item list; an existing name gains the value only if not
			// already present, keeping values distinct.
			return _parameters.AddOrUpdate(name,
				new List<string>() { val },
				(key, list) =>
				{
					if (!list.Contains(val)) list.Add(val);
					return list;
				});
		}

		public string ContentType
		{
			get
			{
				// Looked up lazily and cached; an empty or missing header is looked up again on
				// every read.
				if (string.IsNullOrEmpty(_contentType))
				{
					_contentType = GetHeaderValue("Content-Type");
				}
				return _contentType;
			}
		}

		public bool DoesHeaderHaveFormContentType()
		{
			// Only multipart/form-data counts here; url-encoded forms are not matched.
			if (!string.IsNullOrEmpty(ContentType)
				&& ContentType.IndexOf("multipart/form-data", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			return false;
		}

		public void SetDeadzoneId(long deadzoneId)
		{
			Interlocked.Exchange(ref _currentDeadzoneId, deadzoneId);
		}

		public bool CheckDeadzoneId(long deadzoneId)
		{
			// True only when the id equals the last one set; the default before any set is zero.
			return Interlocked.Read(ref _currentDeadzoneId) == deadzoneId;
		}

		public HttpRequestDTM CreateHttpRequestDTMFromContext(AppInfo application, IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
		{
			var httpRequestDTM = new HttpRequestDTM
			{
				Headers = GetValuesWithMaskingApplied(_headers, dataMaskingManager, userInput, UserInputType.HEADER),
				Body = GetBodyWithMaskingApplied(dataMaskingManager, userInput),
				Method = Method,
				Port = Port,
				Protocol = Protocol,
				Uri = Uri,
				StandardNormalizedUri = UrlUtil.NormalizeURI(Uri),
				Querystring = GetQueryStringWithMaskingApplied(dataMaskingManager, userInput),
				Parameters = GetValuesWithMaskingApplied(
					_parameters, dataMaskingManager, userInput, UserInputType.PARAMETER_VALUE),
				Version = Version,
				ServerVersionInfo = "",
				ContextPath = application.VirtualPath
			};

			// Application the observed route signature supplemental data if we have it
			if (Activity.TryGetSupplementalData(
					FindingProperties.ObservedRouteSignature,
					out var observedRouteSignature))
			{
				httpRequestDTM.ObservedRouteSignature = observedRouteSignature;
			}
			return httpRequestDTM;
		}

		private string GetBodyWithMaskingApplied(IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
		{
			var body = this.GetBodyAsString();
			// The masking manager decides from the content type whether it can mask; when it
			// cannot, the raw body is sent.
			if (dataMaskingManager.TryGetMaskedRequestBody(body, ContentType, userInput, out var maskedBody))
			{
				return maskedBody;
			}
			return body;
		}

		private string GetQueryStringWithMaskingApplied(IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
		{
			if (dataMaskingManager.TryGetMaskedQueryString(QueryString, userInput, out var maskedValue))
			{
				return maskedValue;
			}
			return QueryString;
		}

		private static SerializableDictionary<string, List<string>> GetValuesWithMaskingApplied(
			ConcurrentDictionary<string, List<string>> source,
			IDataMaskingManager dataMaskingManager, UserInputDTM userInput, UserInputType valueType)
		{
			var dictionary = new SerializableDictionary<string, List<string>>();
			// Keys are read from a live concurrent dictionary, so a key removed meanwhile is
			// skipped by TryGetValue rather than failing.
			foreach (var key in source.Keys)
			{
				if (source.TryGetValue(key, out var values))
				{
					// Cookie headers are masked per cookie inside the value, not by header name
					// like other headers.
					if (valueType == UserInputType.HEADER && string.Equals("Cookie", key, StringComparison.OrdinalIgnoreCase))
					{
						dictionary[key] = values.Select(x => GetCookieHeaderWithMaskingApplied(x, dataMaskingManager, userInput)).ToList();
					}
					else
					{
						if (dataMaskingManager.TryGetMaskedValue(key, userInput, valueType, out var maskedValue))
						{
							// When a name is marked sensitive, every value is replaced, keeping
							// the original number of values.
							dictionary[key] = values.Select(x => maskedValue).ToList();
						}
						else
						{
							// Unmasked values share the source list rather than a copy.
							dictionary[key] = values;
						}
					}
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Creates a RequestContext for use in testing.
		/// </summary>
		/// <param name="method">The request's method.</param>
		/// <param name="absoluteUri">The request's URI.</param>
		/// <param name="headers">The headers the should be included on the request.</param>
		/// <param name="parameters">The parameters that should be included on the request.</param>
		/// <returns>A new RequestContext for testing.</returns>
		public static RequestContext CreateForTesting(string method, string absoluteUri,
			Dictionary<string, string> headers = null, Dictionary<string, string> parameters = null)
		{
			var uri = new Uri(absoluteUri);
			// Drops the leading '?'; a bare "?" or no query gives an empty string.
			var query = uri.Query.Length > 1 ? uri.Query.Substring(1) : ""; // remove leading '?' if query is not null
			// Case-insensitive keys so tests behave like header and parameter lookups that ignore
			// case.
			var parameterList = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			if (parameters != null)
			{
				foreach (var parameter in parameters)
				{
					parameterList.GetOrAdd(parameter.Key, key => new List<string>(new[] { parameter.Value }));
				}
			}
			var headerList = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			if (headers != null)
			{
				foreach (var header in headers)
				{
					headerList.GetOrAdd(header.Key, key => new List<string>(new[] { header.Value }));
				}
			}
			return new RequestContext(method, uri.Port, uri.Scheme, "1.1", uri.LocalPath, query, parameterList,
				headerList, new ConcurrentDictionary<string, object>(),
				new RequestActivity(), new ProtectContext(), new CsrfContext());
		}

		private static string GetCookieHeaderWithMaskingApplied(string originalValue, IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
		{
			if (dataMaskingManager.TryGetMaskedCookieHeader(originalValue, userInput, out var maskedValue))
			{
				return maskedValue;
			}
			return originalValue;
		}
	}
}
