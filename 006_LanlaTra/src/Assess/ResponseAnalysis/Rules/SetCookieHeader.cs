/*
 * Pairs one Set-Cookie response header with the name/value cookies parsed from it, which the
 * cookie watchers iterate.
 */
using DalteNo.SensorsMessages;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	public class SetCookieHeader
	{
		public TelrarioHttpHeader Header { get; }

		public List<NameValuePair> Cookies { get; }

		public SetCookieHeader(TelrarioHttpHeader header)
		{
			Header = header;
			Cookies = new List<NameValuePair>();
		}
	}
}
