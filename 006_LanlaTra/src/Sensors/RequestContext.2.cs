/*
 * Holds one HTTP request's data for the sensors and turns it into a masked HttpRequestDTM for
 * sending. The caller hands in concurrent dictionaries for headers, parameters and supplemental
 * data, and the body is attached later through SetBody with a size cap. Several kinds of
 * per-request state can be touched from several threads: logged findings, the findings counter and
 * the deadzone id. They are guarded by a lock or by Interlocked calls.
 * CreateHttpRequestDTMFromContext passes headers, parameters, query string and body through the
 * masking manager. The body is decoded by the GetBodyAsString extension, using the charset from
 * ContentType.
 */
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using System.Threading;

namespace LanlaTra.Sensors
{
    public class RequestContext
    {
        /// <summary>
        /// Separator for AddParameters, which splits a comma-separated value into several entries.
        /// </summary>
        private static readonly char[] COMMA = new char[] { ',' };
        /// <summary>
        /// Shared empty result that LoggedFindings returns when nothing was logged, so every such
        /// caller gets the same array.
        /// </summary>
        private static readonly string[] EMPTY_LIST = new string[0];

        /// <summary>
        /// Cap used by ShouldFindingBeIgnoredForRequest. The counter is raised before the check, so
        /// the 26th and later findings for a request are ignored.
        /// </summary>
        private const int	MAX_FINDINGS_PER_REQUEST = 25;
        /// <summary>
        /// SetBody keeps a body only when it is strictly shorter than this, so a body of exactly
        /// 4096 bytes is dropped as well.
        /// </summary>
        public const int	MAX_POST_BODY		= 4096;

        /// <summary>
        /// Created lazily under _loggedTelrarioFindingsLock on the first LogTelrarioFinding call,
        /// so null means nothing has been logged yet; the set drops duplicate strings.
        /// </summary>
        private HashSet<string>							_loggedTelrarioFindings;
        private readonly object							_loggedTelrarioFindingsLock = new object();
        private IConcurrentDictionary<string, List<string>>	_parameters;
        private IConcurrentDictionary<string, List<string>>	_headers;
        private IConcurrentDictionary<string, object>		_supplementalData;
        private bool										_bodySet = false;
        /// <summary>
        /// Changed through Interlocked.Increment because findings for one request can be checked
        /// from more than one thread.
        /// </summary>
        private int											_findingsCount = 0;
        /// <summary>
        /// Each of these two flags records that one specific rule id has already been reported, so
        /// later findings with that id are dropped.
        /// </summary>
        private bool										_requestValidationDisabledFindingWasSeen = false;
        private bool										_cryptoBadMacFindingWasSeen = false;
        /// <summary>
        /// Cache for the ContentType property; it stays null or empty until a Content-Type header
        /// is found.
        /// </summary>
        private string										_contentType;

        /// <summary>
        /// Read and written only through Interlocked, so a 64-bit value is never seen half-written;
        /// it starts at 0.
        /// </summary>
        private long										_currentDeadzoneId;

        public ProtectContext ProtectContext { get; }

        public string Method { get; private set; }
        public int Port { get; private set; }
        public string Protocol { get; private set; }
        public string Version { get; private set; }
        public string Uri { get; private set; }
        public string QueryString { get; private set; }
        public RequestActivity Activity { get; private set; }

        /// <summary>
        /// Used only by CreateForTesting, which fills the remaining fields itself; it creates fresh
        /// ProtectContext and CsrfContext objects instead of taking them from a caller.
        /// </summary>
        private RequestContext() { ProtectContext = new ProtectContext(); CsrfContext = new CsrfContext(); }
        /// <summary>
        /// Keeps references to the dictionaries passed in, so later AddParameters calls change the
        /// caller's parameter dictionary. Only headers is checked for null, because GetHeaderValue
        /// and ContentType read it directly.
        /// </summary>
        public RequestContext(string					method,
							  int						port,
							  string					protocol,
							  string					version,
							  string					uri,
							  string					queryString,
							  IConcurrentDictionary<string, List<string>>	parameters,
							  IConcurrentDictionary<string, List<string>>	headers,
							  IConcurrentDictionary<string, object>			supplementalData,
							  RequestActivity			activity,
							  ProtectContext            protectContext,
							  CsrfContext               csrfContext)
        {
            Method 			= method;
            Port			= port;
            Protocol		= protocol;
            Version			= version;
            Uri				= uri;
            QueryString		= queryString;
            _parameters		= parameters;
            _headers		= headers ?? throw new ArgumentNullException(nameof(headers));
            _supplementalData	= supplementalData;
            Activity		= activity;
            ProtectContext  = protectContext;
            CsrfContext     = csrfContext;
        }

        public IEnumerable<KeyValuePair<string, List<string>>> Parameters { get { return _parameters.GetDictionaryInterface(); } }
        public IEnumerable<KeyValuePair<string, List<string>>> Headers    { get { return _headers.GetDictionaryInterface(); } }
        public IConcurrentDictionary<string, object>           SupplementalData { get { return _supplementalData; } }

        // initial post data
        public byte[]	Body { get; private set; }
        /// <summary>
        /// Set by callers; nothing in this class sets it from the Content-Type header, and
        /// DoesHeaderHaveFormContentType computes that check on its own.
        /// </summary>
        public bool 	HasFormContentType { get; set; }

        public CsrfContext CsrfContext { get; set; }

        /// <summary>
        /// BodySet becomes true even when nothing is stored. A null body, or one of MAX_POST_BODY
        /// bytes or more, leaves Body as it was; for example, a 5000-byte body is only logged at
        /// debug level.
        /// </summary>
        public void SetBody(byte[] postData)
        {
            _bodySet = true;
            if (postData != null)
            {
                if (postData.Length < MAX_POST_BODY)
                {
                    Body = postData;
                }
                else
                {
                    Logging.LogDebug(()=>$"Will not SetBody, body length ({postData.Length}) is too large.");
                }
            }
        }

        public bool BodySet { get { return _bodySet; } }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads
        /// keep logging findings.
        /// </summary>
        public string[] LoggedFindings
        {
            get
            {
                lock (_loggedTelrarioFindingsLock)
                {
                    return _loggedTelrarioFindings?.ToArray()
                        ?? EMPTY_LIST;
                }
            }
        }

        public void LogTelrarioFinding(string finding)
        {
            lock (_loggedTelrarioFindingsLock)
            {
                if (_loggedTelrarioFindings == null)
                {
                    _loggedTelrarioFindings = new HashSet<string>();
                }
                _loggedTelrarioFindings.Add(finding);
            }
        }

        /// <summary>
        /// Empties the set but keeps it allocated; if nothing was ever logged, there is nothing to
        /// clear.
        /// </summary>
        public void ClearLoggedFindings()
        {
            lock (_loggedTelrarioFindingsLock)
            {
                _loggedTelrarioFindings?.Clear();
            }
        }

        /// <summary>
        /// Every call is counted, including ones that are then ignored, so a repeated finding still
        /// uses up part of the MAX_FINDINGS_PER_REQUEST budget. The first
        /// request-validation-control-disabled finding and the first crypto-bad-mac finding pass,
        /// and later findings with those ids return true. For example, after 25 calls the 26th
        /// returns true whatever its rule.
        /// </summary>
        public bool ShouldFindingBeIgnoredForRequest(FindingSensors finding)
        {
            Interlocked.Increment(ref _findingsCount);

            if (finding.RuleId == "request-validation-control-disabled")
            {
                if (_requestValidationDisabledFindingWasSeen)
                {
                    return true;
                }
                _requestValidationDisabledFindingWasSeen = true;
            }

            if (finding.RuleId == "crypto-bad-mac")
            {
                if (_cryptoBadMacFindingWasSeen)
                {
                    return true;
                }
                _cryptoBadMacFindingWasSeen = true;
            }

            if (_findingsCount > MAX_FINDINGS_PER_REQUEST)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Several values for one header are joined with commas, so ["gzip", "br"] gives "gzip,br",
        /// and a missing header gives null. Whether the name match ignores case depends on the
        /// comparer of the headers dictionary.
        /// </summary>
        public string GetHeaderValue(string headerName)
        {
            if (_headers.TryGetValue(headerName, out List<string> values))
            {
                if (values.Count == 1)
                {
                    return values[0];
                }
                return string.Join(",", values.ToArray());
            }
            return null;
        }

        /// <summary>
        /// A null or empty name returns null and adds nothing. An empty value still creates the key
        /// with an empty list. A value containing commas is split with empty pieces dropped, so
        /// "a,,b" adds "a" and "b". The returned list is the one stored in the dictionary.
        /// </summary>
        public List<string> AddParameters(string name, string val)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            List<string> values = _parameters.GetOrAdd(name, key => new List<string>());
            if (string.IsNullOrEmpty(val) == false)
            {
                if (val.Contains(",") == false)
                {
                    values.Add(val);
                }
                else
                {
                    string[] arrayVals = val.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);
                    values.AddRange(arrayVals);
                }
            }
            return values;
        }

        /// <summary>
        /// Returns the stored list itself, so changes to it change the request; returns null when
        /// the parameter is absent.
        /// </summary>
        public List<string> GetParameterValue(string parameterName)
        {
            if (_parameters.TryGetValue(parameterName, out List<string> p))
            {
                return p;
            }
            return null;
        }

        public string ContentType
        {
            get
            {
                // The value is cached after the first non-empty lookup. When the header is
                // missing, each access looks it up again and returns null.
                if (string.IsNullOrEmpty(_contentType))
                {
                    _contentType = GetHeaderValue("Content-Type");
                }
                return _contentType;
            }
        }

        public bool DoesHeaderHaveFormContentType()
        {
            // This is a case-insensitive substring test, so "Multipart/Form-Data; boundary=x"
            // matches, while application/x-www-form-urlencoded does not.
            if (!string.IsNullOrEmpty(ContentType) && ContentType.IndexOf("multipart/form-data", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return false;
        }

        public void SetDeadzoneId(long deadzoneId)
        {
            Interlocked.Exchange(ref _currentDeadzoneId, deadzoneId);
        }

        /// <summary>
        /// True only when the id equals the one last stored by SetDeadzoneId; before any call to
        /// it, the stored value is 0.
        /// </summary>
        public bool CheckDeadzoneId(long deadzoneId)
        {
            return Interlocked.Read(ref _currentDeadzoneId) == deadzoneId;
        }

        /*
         * Create TS Http Request DTM from the RequestContext.  Apply data masking where applicable.
         */ 
        public HttpRequestDTM CreateHttpRequestDTMFromContext(AppInfo application, IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
        {
            // Headers, parameters, query string and body each go through the masking manager,
            // while the other fields are copied as they are. Uri is sent both raw and normalized,
            // ContextPath comes from the application's VirtualPath, and ServerVersionInfo is
            // always empty.
            HttpRequestDTM sent = new HttpRequestDTM()
            {
                Headers                 = GetValuesWithMaskingApplied(_headers, dataMaskingManager, userInput, UserInputType.HEADER_VALUE),
                Body                    = GetBodyWithMaskingApplied(dataMaskingManager, userInput),
                Method                  = Method,
                Port                    = Port,
                Protocol                = Protocol,
                Uri                     = Uri,
                NormalizedUri           = UrlUtil.NormalizeURI(Uri),
                Querystring             = GetQueryStringWithMaskingApplied(dataMaskingManager, userInput),
                Parameters              = GetValuesWithMaskingApplied(_parameters, dataMaskingManager, userInput, UserInputType.PARAMETER_VALUE),
                Version                 = Version,
                ServerVersionInfo       = "",
                ContextPath             = application.VirtualPath,
                Framework               = Activity.Framework
            };

            // add observedRouteSignature if available
            if (Activity.SupplementalData.TryGetValue(FindingProperties.ObservedRouteSignature, out string sig))
            {
                // Set only when the activity recorded a route signature; otherwise the property
                // keeps its default.
                sent.ObservedRouteSignature = sig;
            }

            return sent;
        }

        /*
         * Prefer to manage masking as early in the request pipeline as possible, modifying the underlying request object.
         * If this finding is a response, we will already have sent the masked request.
         */
        private string GetBodyWithMaskingApplied(IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
        {
            // The body is null when none was stored, and the raw text is returned whenever the
            // masking manager declines to mask it.
            string body = this.GetBodyAsString();
            if (!dataMaskingManager.TryGetMaskedRequestBody(body, ContentType, userInput, out string maskedBody))
            {
                return body;
            }
            return maskedBody;
        }

        /*
         * Prefer to manage masking as early in the request pipeline as possible, modifying the underlying request object.
         * If this finding is a response, we will already have sent the masked request.
         */
        private string GetQueryStringWithMaskingApplied(IDataMaskingManager dataMaskingManager, UserInputDTM userInput)
        {
            // Falls back to the unmasked query string when the manager reports that no masking
            // applies.
            if (!dataMaskingManager.TryGetMaskedQueryString(QueryString, userInput, out string maskedQueryString))
            {
                return QueryString;
            }
            return maskedQueryString;
        }

        /// <summary>
        /// Builds a new dictionary with the same keys as the source. For a key the manager masks,
        /// every value is replaced by the single masked value and the count is kept, so ["a","b"]
        /// becomes [m, m]. An unmasked key gets the source list object itself, not a copy.
        /// </summary>
        private static SerializableDictionary<string, List<string>> GetValuesWithMaskingApplied(
            IConcurrentDictionary<string, List<string>> source, 
            IDataMaskingManager dataMaskingManager, 
            UserInputDTM userInput,
            UserInputType valueType)
        {
            SerializableDictionary<string, List<string>> maskedValues = new SerializableDictionary<string, List<string>>();
            foreach (var key in source.Keys)
            {
                // Skips a key that disappears between reading Keys and this lookup, since the
                // source dictionary can change concurrently.
                if (!source.TryGetValue(key, out List<string> values))
                {
                    continue;
                }
                if (dataMaskingManager.TryGetMaskedValue(key, userInput, valueType, out string maskedValue))
                {
                    maskedValues[key] = values.Select(x => maskedValue).ToList();
                }
                else
                {
                    maskedValues[key] = values;
                }
            }
            return maskedValues;
        }

        // Used for test
        public static RequestContext CreateForTesting(string method, string absoluteUri, IDataStructureFactory dsFactory, Dictionary<string, string> headers = null, Dictionary<string, string> parameters = null)
        {
            RequestContext request = new RequestContext();

            Uri uri             = new Uri(absoluteUri);
            request.Method      = method;
            request.Port        = uri.Port;
            request.Protocol    = uri.Scheme;
            request.Version     = "1.1";
            request.Uri         = uri.LocalPath;
            request.QueryString = uri.Query.Length > 1 ? uri.Query.Substring(1) : "";

            // Header and parameter names in test requests match without regard to case;
            // supplemental data keys use the default comparer.
            request._parameters = dsFactory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            request._headers    = dsFactory.BuildConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            request._supplementalData   = dsFactory.BuildConcurrentDictionary<string, object>();
            
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // Each entry becomes a one-element list. Because GetOrAdd keeps the existing
                    // entry, of two keys that differ only in case, the first one seen wins.
                    request._headers.GetOrAdd(header.Key, key => new List<string> { header.Value });
                }
            }

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    request._parameters.GetOrAdd(parameter.Key, key => new List<string> { parameter.Value });
                }
            }

            request.Activity = RequestActivity.CreateActivity(request.Method, request.Uri, dsFactory);

            return request;
        }
    }
}
