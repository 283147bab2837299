/*
 * Decides whether an app pool name passes blacklist and whitelist filters whose entries are
 * wildcard patterns, where * matches any run of characters and case is ignored. The blacklist is
 * checked first, so a name matching both lists is rejected.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
	public static class AppPoolFilterUtil
	{
		public static bool DoesAppPoolPassFiltering(string appPoolName, List<string> whitelist, List<string> blacklist)
		{

			if (!AppPoolPassesBlacklist(appPoolName, blacklist))
			{
				return false;
			}

			return AppPoolPassesWhitelist(appPoolName, whitelist);
		}

		public static bool AppPoolPassesBlacklist(string appPoolName, List<string> blacklist)
		{
			bool blacklistHasCurAppPool = false;
			foreach (string processRegex in blacklist)
			{
				if (IsMatch(processRegex, appPoolName))
				{
					blacklistHasCurAppPool = true;
					break;
				}
			}

			return !blacklistHasCurAppPool;
		}

		public static bool AppPoolPassesWhitelist(string appPoolName, List<string> whitelist)
		{
			// An empty whitelist admits every name that the blacklist did not reject.
			if (whitelist.Count == 0)
			{
				//no whitelist, everyone can enter
				return true;
			}
			else if(String.IsNullOrEmpty(appPoolName) && whitelist.Count > 0)
			{
				// A null or empty name fails any non-empty whitelist.
				return false;
			}

			bool whitelistHasCurAppPool = false;
			foreach (string processRegex in whitelist)
			{
				if (IsMatch(processRegex, appPoolName))
				{
					whitelistHasCurAppPool = true;
					break;
				}
			}

			return whitelistHasCurAppPool;
		}

		private static bool IsMatch(string processRegex, string currentAppPool)
		{
			// The trimmed pattern is escaped and then each escaped star is widened, so "app*"
			// becomes ^app.*$, which matches "AppPool1" but not "myapp".
			Regex regex = new Regex(@"^" + Regex.Escape(processRegex.Trim()).Replace(@"\*", ".*") + @"$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
			Match match = regex.Match(currentAppPool);

			return match.Success;
		}
	}
}
