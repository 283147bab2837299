/*
 * Runs a fixed set of response rules over a captured HTTP response and collects their findings in
 * a list. At construction it reads the disabled rule ids and two scan switches from configuration,
 * builds the three cookie watchers around one shared AspnetCookieUtil, and loads custom headers
 * from the app domain's configuration file. Analyze appends those stored headers to each
 * response's header list. It then runs the body rules only for non-empty HTML or untyped bodies,
 * and runs the header and cookie rules on their own switch, skipping each rule whose id is
 * disabled. The clickjacking rule is also switched off for the whole application when a configured
 * header already provides frame-breaking.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.ResponseAnalysis.Rules;

namespace LanlaTra.Sensors.ResponseAnalysis
{
	public class ResponseAnalyzer
	{
		private const string USER_AGENT = "user-agent";
		private const string CONTENT_TYPE = "content-type";
		private const string HTML = "html";

		/// <summary>
		/// Custom headers from the configuration file. It stays null when the file is missing,
		/// unreadable or empty, which Analyze treats as nothing to add.
		/// </summary>
		private List<TelrarioHttpHeader> serverHeaders;
		/// <summary>
		/// Set once in InitServerHeaders, and false unless a configured header passes the
		/// frame-breaking check.
		/// </summary>
		private bool clickjackingDisabledByServerHeader;

		public bool ClickjackingDisabledByServerHeader
		{
			get { return this.clickjackingDisabledByServerHeader; }
			private set { this.clickjackingDisabledByServerHeader = value; }
		}

		/// <summary>
		/// Rule ids to skip, compared exactly and case-sensitively by the HashSet's default string
		/// comparer. The set is empty when no rules are disabled.
		/// </summary>
		private readonly ICollection<string> ignoredRules;
		private readonly HttpOnlyCookieWatcher httpOnlyCookieWatcher;
		private readonly SessionCookieSecureFlagWatcher sessionCookieSecureFlagWatcher;
		private readonly NonSessionCookieSecureFlagWatcher nonSessionCookieSecureFlagWatcher;
		/// <summary>
		/// Both switches are read once in the constructor, so this instance keeps the values it
		/// started with.
		/// </summary>
		private readonly bool scanResponse;
		private readonly bool scanHeaders;
		private readonly IFile file;
		/// <summary>
		/// Absolute path from the document root, so only customHeaders under
		/// configuration/system.webServer/httpProtocol are picked up.
		/// </summary>
		private const string XPATH_SELECT_CUSTOM_HEADER = "configuration/system.webServer/httpProtocol/customHeaders/add";

		public ResponseAnalyzer(IConfig config, AppCreationSettings appSettings, AspnetCookieUtil aspnetCookieUtil, IFile file)
		{
			// A null array from configuration becomes an empty set, so IsRuleIgnored never sees
			// null.
			var disabledRules = config.GetStringArrayValue("assess.disabled_rules", null, appSettings);
			this.ignoredRules = disabledRules == null
				? (ICollection<string>)new HashSet<string>()
				: new HashSet<string>(disabledRules);
			this.scanResponse = config.GetBoolValue("assess.enable_scan_response", null, null);
			this.scanHeaders = config.GetBoolValue("assess.enable_scan_headers", null, null);
			this.file = file;

			this.httpOnlyCookieWatcher = new HttpOnlyCookieWatcher(aspnetCookieUtil);
			this.sessionCookieSecureFlagWatcher = new SessionCookieSecureFlagWatcher(aspnetCookieUtil);
			this.nonSessionCookieSecureFlagWatcher = new NonSessionCookieSecureFlagWatcher(aspnetCookieUtil);
			// Must run after this.file is assigned, since it reads the configuration file through
			// it.
			this.InitServerHeaders();
		}

		/// <summary>
		/// Parses the app domain configuration file (web.config if Web App), looks for all <add name="" value="" /> tags
		/// for customHeaders, and sets up the custom header list.
		/// This does not catch headers with empty values, by design.
		/// </summary>
		private void InitServerHeaders()
		{
			// Path of the current app domain's configuration file, such as web.config for a web
			// app.
			var documentPath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			if (this.file.Exists(documentPath))
			{
				Logging.LogDebug(() => $@"Initializing server headers from the web.config located at '{documentPath}'.");
				var fileContents = string.Empty;
				try
				{
					fileContents = this.file.ReadAllText(documentPath);
				}
				catch (Exception e)
				{
					Logging.LogError($@"Error reading system.webServer from '{documentPath}'. " +
					               $@"The agent won't recognize response headers set in the web.config. {e}");
				}

				if (!string.IsNullOrEmpty(fileContents))
				{
					this.serverHeaders = GetServerHeaders(fileContents);
					this.ClickjackingDisabledByServerHeader = CheckServerHeaderForFramebreaking(this.serverHeaders);
				}
			}
			else
				Logging.LogWarning($@"The app domain configuration file does not exist at '{documentPath}'. The agent won't recognize response " +
					@"headers set in the web.config. This is informative only, no action is required.");
		}

		/// <summary>
		/// Returns every add element under customHeaders whose name and value attributes are both
		/// non-empty, in document order. Any exception is logged and the headers added before it
		/// are returned, so callers never get null.
		/// </summary>
		public static List<TelrarioHttpHeader> GetServerHeaders(string xml)
		{
			var serverHeaders = new List<TelrarioHttpHeader>();
			var serverHeadersXml = xml;
			try
			{
				using (var xmlReader = XmlUtils.CreateSafeXmlReader(serverHeadersXml))
				{
					//Use the XmlReader to create xml document 
					var reader = new XPathDocument(xmlReader);
					//Create XPathNavigator to navigate through xml
					var myXPathNavigator = reader.CreateNavigator();
					//Query all nodes with XPath expression
					var nodeIter = myXPathNavigator.Select(XPATH_SELECT_CUSTOM_HEADER);
					//Check the existence of nodes
					if (nodeIter.Count > 0)
					{
						//Iterate the nodes
						while (nodeIter.MoveNext())
						{
							//nodeIter.Current gets the current node
							var name = nodeIter.Current?.GetAttribute("name", "");
							var value = nodeIter.Current?.GetAttribute("value", "");

							// GetAttribute gives an empty string for a missing attribute, so such
							// elements are skipped here.
							if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
							{
								serverHeaders.Add(
									new TelrarioHttpHeader(name, value)
								);

								Logging.LogDebug(() => $@"Adding custom server header to ResponseAnalyzer {name}: {value}");
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				DalteNo.Logs.Logging.LogError("Error parsing web.config XML. The agent won't recognize respone headers set in the web.config - {0}", e);
			}

			return serverHeaders;
		}

		/// <summary>
		/// Looks through the server headers to determine if any of them match what we expect for clickjacking protection.
		/// </summary>
		/// <param name="serverHeaders"></param>
		/// <returns>true if one of the serverHeaders matches what our clickjacking watcher would be looking for, otherwise false</returns>
		public static bool CheckServerHeaderForFramebreaking(List<TelrarioHttpHeader> serverHeaders)
		{
			// A null or empty list returns false without calling the watcher.
			if (serverHeaders != null && serverHeaders.Count > 0)
			{
				// A non-null result is the header that satisfied the frame-breaking check, and it
				// is logged once here.
				var result = ClickjackingWatcher.CheckFrameBreaking(serverHeaders);
				if (result != null)
				{
					Logging.LogInfo("The clickjacking response rule will be disabled for this application - Framebreaking header [{0}: {1}].", result.Name, result.Value);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns an empty list for a null response; otherwise the findings come back in the order
		/// the rules below run.
		/// </summary>
		public List<FindingSensors> Analyze(ResponseDefinition response, string virtualPath)
		{
			var results = new List<FindingSensors>();

			if (response == null)
			{
				return results;
			}

			// Add the server headers to the response headers so the rules see custom headers set in the web.config
			if (this.serverHeaders != null && response.ResponseHeaders != null)
			{
				// Appends to the response's own header list, so the stored headers remain in it
				// after this call. When ResponseHeaders is null they are not added.
				response.ResponseHeaders.AddRange(this.serverHeaders);
			}

			// Checked up front so the per-header loop is skipped entirely below verbose level.
			if (Logging.LogLevel == LoggingLevel.Verbose)
			{
				if (response.ResponseHeaders != null)
				{
					foreach (var header in response.ResponseHeaders)
					{
						Logging.LogVerbose(() => $@"{nameof(ResponseAnalyzer)} - Header: {header.Name}; Value: {header.Value}");
					}
				}

				if (!string.IsNullOrEmpty(response.ResponseBody))
				{
					// Logs the length and at most the first 80 characters; for example, a
					// 5000-character body logs 80 characters plus '...'.
					Logging.LogVerbose(() => $@"{nameof(ResponseAnalyzer)}.{nameof(this.Analyze)}: response[{response.ResponseBody.Length}]:{response.ResponseBody.Substring(0, Math.Min(response.ResponseBody.Length, 80))}...");
				}
			}

			if (this.scanResponse)
			{
				var contentType = GetContentType(response);

				// Body rules need a non-empty body whose content type contains lowercase 'html' or
				// is blank. For example, 'text/html; charset=utf-8' or no type runs them, while
				// 'application/json' skips them.
				if (response.ResponseBody != null && response.ResponseBody.Length > 0 &&
				    (contentType.Contains(HTML) || IsContentTypeEmpty(contentType)))
				{
					// Skipped both when disabled by id and when a configured header already gives
					// frame-breaking protection.
					if (!this.ClickjackingDisabledByServerHeader && !IsRuleIgnored("clickjacking-control-missing"))
					{
						ClickjackingWatcher.CheckResponse(response, results);
					}

					if (!IsRuleIgnored("autocomplete-missing"))
					{
						AutocompleteWatcher.CheckResponse(response, results);
					}

					if (!IsRuleIgnored("parameter-pollution"))
					{
						ParameterPollutionWatcher.CheckResponse(response, results);
					}
				}
			}

			// Header rules don't depend on the body or the content type.
			if (this.scanHeaders)
			{
				if (!IsRuleIgnored("insecure-auth-protocol"))
				{
					HttpAuthWatcher.CheckResponse(response, results);
				}

				if (!IsRuleIgnored("cache-controls-missing"))
				{
					CacheControlWatcher.CheckResponse(response, results);
				}

				// Cookie rules check their own ids inside AnalyzeCookies.
				AnalyzeCookies(response, results);

				if (!IsRuleIgnored("csp-header-missing"))
				{
					CspHeaderMissingWatcher.CheckResponse(response, results);
				}

				if (!IsRuleIgnored("csp-header-insecure"))
				{
					CspHeaderInsecureWatcher.CheckResponse(response, results);
				}

				if (!IsRuleIgnored(RuleIds.XXSS_PROTECTION_HEADER_MISSING))
				{
					XxssProtectionHeaderWatcher.CheckResponse(response, results);
				}

				if (!IsRuleIgnored("xcontenttype-header-missing"))
				{
					XContentHeaderMissingWatcher.CheckResponse(response, results);
				}

				if (!this.IsRuleIgnored("hsts-header-missing"))
				{
					HstsHeaderWatcher.CheckResponse(response, results);
				}
			}

			return results;
		}

		/// <summary>
		/// Executes the cookie-based rules
		/// </summary>
		/// <param name="response"></param>
		/// <param name="results"></param>
		private void AnalyzeCookies(ResponseDefinition response, List<FindingSensors> results)
		{
			// Each cookie rule id gates one watcher: httponly the HttpOnly watcher,
			// secure-flag-missing the session-cookie watcher, and cookie-header-missing-flags the
			// non-session watcher.
			bool checkHttpOnly = !this.IsRuleIgnored("httponly");
			bool checkSecureFlag = !this.IsRuleIgnored("secure-flag-missing");
			bool checkMissingFlags = !this.IsRuleIgnored("cookie-header-missing-flags");

			// When all three are disabled, the Set-Cookie headers are never parsed.
			if (checkHttpOnly || checkSecureFlag || checkMissingFlags)
			{
				List<SetCookieHeader> list = AspnetCookieUtil.GetAllCookies(response);
				// GetAllCookies returns null when no Set-Cookie header holds a name=value pair, so
				// no cookie rule runs.
				if (list == null)
				{
					return;
				}

				if (checkHttpOnly)
				{
					this.httpOnlyCookieWatcher.CheckResponse(response, list, results);
				}

				if (checkSecureFlag)
				{
					this.sessionCookieSecureFlagWatcher.CheckResponse(response, list, results);
				}

				if (checkMissingFlags)
				{
					this.nonSessionCookieSecureFlagWatcher.CheckResponse(response, list, results);
				}
			}
		}

		/// <summary>
		/// True for null, empty or whitespace-only text; for example, '  ' gives true and ' x'
		/// gives false.
		/// </summary>
		private static bool IsContentTypeEmpty(string contentType)
		{
			if (!String.IsNullOrEmpty(contentType))
			{
				for (int i = 0; i < contentType.Length; i++)
				{
					if (Char.IsWhiteSpace(contentType[i]))
					{
						continue;
					}
					return false;
				}
			}

			return true;
		}

		private bool IsRuleIgnored(string ruleId)
		{
			return this.ignoredRules.Contains(ruleId);
		}

		/// <summary>
		/// Checks the Reponse Content Type. Falls back to the first <c>content-type</c> 
		/// header found, or Empty string.
		/// </summary>
		/// <param name="response"></param>
		/// <returns></returns>
		private static string GetContentType(ResponseDefinition response)
		{
			// The explicit content type is returned unchanged; only the header fallback below is
			// lowercased.
			if (!string.IsNullOrEmpty(response.ResponseContentType))
			{
				return response.ResponseContentType;
			}

			if (response.ResponseHeaders != null)
			{
				foreach (var items in response.ResponseHeaders)
				{
					// Header names match case-insensitively, and the first content-type header
					// wins.
					if (items.Name.ToLower() == CONTENT_TYPE)
					{
						return items.Value.ToLower();
					}
				}
			}
			// Empty rather than null, so the Contains call in Analyze always has a string.
			return String.Empty;
		}

		/// <summary>
		/// Extracts the User-Agent from the request headers, if exists
		/// </summary>
		/// <param name="response"></param>
		/// <returns></returns>
		public static string GetUserAgent(ResponseDefinition response)
		{
			// Returns the first request header named user-agent in any case, skipping headers with
			// a null name. It returns null when there is none or RequestHeaders is null.
			if (response.RequestHeaders != null)
			{
				foreach (TelrarioHttpHeader items in response.RequestHeaders)
				{
					if (items.Name != null && items.Name.ToLower() == USER_AGENT)
					{
						return items.Value;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Findings carry the rule id plus the response's server and application paths, and the
		/// watchers add any extra properties.
		/// </summary>
		public static FindingSensors CreateFinding(string ruleId, ResponseDefinition response)
		{
			return new FindingSensors(ruleId, response.ServerPath, response.ApplicationPath);
		}
	}
}
