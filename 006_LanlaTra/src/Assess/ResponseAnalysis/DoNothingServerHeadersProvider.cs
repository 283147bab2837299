/*
 * Stands in for a server header source: it reports no server headers and never reports
 * clickjacking as disabled.
 */
using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis
{
	public class DoNothingServerHeadersProvider : IServerHeadersProvider
	{
		private static readonly List<TelrarioHttpHeader> _emptyHeaderList = new List<TelrarioHttpHeader>();

		public bool IsClickJackingDisabledByServerHeader => false;

		public List<TelrarioHttpHeader> GetServerHeaders()
		{
			// The same static list is returned on every call, so callers must not add to it.
			return _emptyHeaderList;
		}
	}
}
