using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
	/// <summary>
	/// This class examines response headers to deduce if frame-braking (aka ClickJacking protection) headers are present.
	/// </summary>
	public class FrameBreakingHeaderInspector : IFrameBreakingHeaderInspector
	{
		private const string ClickJackXFrameHeader = "x-frame-options";

		private static readonly string[] ClickJackGoodXFrameValues =
		{
			"deny",
			"sameorigin",
		};

		/// <summary>
		/// A null list means no protection. Any matching header wins, even if other X-Frame-Options
		/// headers hold other values.
		/// </summary>
		public bool DoHeadersPreventClickJacking(List<TelrarioHttpHeader> headers)
		{
			if (headers == null)
			{
				return false;
			}

			foreach (var header in headers)
			{
				// .NET lower cases all header keys, so we must do a case insensitive header key match
				if (!header.Name.Equals(ClickJackXFrameHeader, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				// Handles comma-joined values, e.g. "allowall, DENY" counts as protected because
				// one part matches.
				var values = StringSplitUtil.Split(header.Value, StringSplitUtil.CommaSeparator);
				foreach (var value in values)
				{
					foreach (var goodValue in ClickJackGoodXFrameValues)
					{
						if (value.Equals(goodValue, StringComparison.OrdinalIgnoreCase))
						{
							return true;
						}
					}
				}
			}

			return false;
		}
	}
}
