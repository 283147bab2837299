/*
 * Reports session cookies that are set without the Secure flag. Evaluate walks the cookies parsed
 * from one Set-Cookie header and skips persistent cookies and those carrying the flag. It yields
 * one finding for each remaining cookie, with the cookie's name and the raw header as evidence.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
	public class SecureSessionCookieRule : DisableAwareRule, ISetCookieRule
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("SecureSessionCookieRule");

		private const string FindingPropertyHeaderName = "cookieName";
		
		public string Name => "secure-flag-missing";
		public bool Enabled => IsEnabled;

		public SecureSessionCookieRule(IConfiguration config) : base("secure-flag-missing", config)
		{ }

		public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, SetCookieHeader header)
		{
			if (Enabled)
			{
				
				foreach (var cookie in header.Cookies)
				{
					if(!cookie.IsSession)
					{
						continue;
					}

					if (cookie.HasSecureFlag == true)
					{
						continue;
					}

					var finding = new FindingSensors(Name);
					finding.Properties.Add(FindingPropertyHeaderName, cookie.Name);
					// The whole header is the evidence, so several findings from one header carry
					// the same text.
					finding.Evidence = header.HttpHeader.ToString();
					Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl} on cookie:{cookie.Name}");
					yield return finding;
				}
			}
		}
	}
}
