/*
 * Pairs a raw Set-Cookie header with the cookies parsed from it, the input that
 * SecureSessionCookieRule reads.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Model;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
	public record SetCookieHeader
	{
		public TelrarioHttpHeader HttpHeader;
		public List<ParsedCookie> Cookies;
		
		public SetCookieHeader(TelrarioHttpHeader httpHeader, List<ParsedCookie> cookies)
		{
			HttpHeader = httpHeader;
			Cookies = cookies;
		}
	}
}
