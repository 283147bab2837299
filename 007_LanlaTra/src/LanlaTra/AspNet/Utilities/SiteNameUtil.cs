using System;
using System.Web.Hosting;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.AspNet.Utilities
{
	public static class SiteNameUtil
	{
		/// <summary>
		/// Have to wrap in a method because on Azure the call to
		/// HostingEnvironment.SiteName will throw.
		/// </summary>
		public static string GetSiteName()
		{
			// Starts empty so a throwing SiteName still falls through to the AppDomain name.
			string siteName = string.Empty;
			try
			{
				siteName = HostingEnvironment.SiteName;
			}
			catch (Exception ex)
			{
				Logger.Warn(
					ex,
					"Initializing EventController site name - System.Web.Hosting.HostingEnvironment.get_SiteName() failed.");
			}

			if (string.IsNullOrEmpty(siteName))
			{
				siteName = GetImprovisedSiteNameFromAppDomainName(AppDomain.CurrentDomain.FriendlyName);
			}

			return siteName;
		}

		/// <summary>
		/// If HostingEnvironment.SiteName fails, we can parse the AppDomain.CurrentDomain.FriendlyName
		///
		/// AppDomain.CurrentDomain.FriendlyNames have a human readable name in the form of
		/// /LM/W3SVC/&amp;SITE ID&amp;/ROOT-
		/// </summary>
		public static string GetImprovisedSiteNameFromAppDomainName(string appDomainName)
		{
			string improvisedSiteName = string.Empty;

			// For "/LM/W3SVC/5/ROOT-1" the last '/' is at 11, so start is 12 and '-' at 16 gives
			// "ROOT". A '/' at index 0 is not skipped.
			var startIndex = appDomainName.LastIndexOf('/');
			if (startIndex > 0)
			{
				startIndex = startIndex + 1;
			}
			else
			{
				startIndex = 0;
			}

			var endIndex = appDomainName.IndexOf('-');
			var length = -1;
			// With no '-' after start, the rest of the string from start is used.
			if (endIndex > startIndex)
			{
				length = endIndex - startIndex;
			}
			else
			{
				improvisedSiteName = appDomainName.Substring(startIndex);
			}

			// The substring is taken only when the '-' lies inside the string, which holds
			// whenever IndexOf found it.
			if (length >= 0 && startIndex + length < appDomainName.Length)
			{
				improvisedSiteName = appDomainName.Substring(startIndex, length);
			}

			// An empty result, such as a name ending in '/', falls back to the whole AppDomain
			// name.
			if (string.IsNullOrEmpty(improvisedSiteName))
			{
				improvisedSiteName = appDomainName;
			}

			return improvisedSiteName;
		}

		private static readonly ILogger Logger = NLogManager.CreateLogger("SiteNameUtil");
	}
}
