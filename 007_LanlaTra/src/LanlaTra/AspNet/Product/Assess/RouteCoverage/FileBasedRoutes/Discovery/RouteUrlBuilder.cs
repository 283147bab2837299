/*
 * Turns a file path under a root into a slash-led URL: C:\site and C:\site\a\b.aspx give
 * /a/b.aspx, and the root itself gives an empty string.
 */
using System;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
	public class RouteUrlBuilder : IRouteUrlBuilder
	{
		public string Create(string path, string file)
		{
			var url = file.Substring(path.Length).Replace('\\', '/').TrimStart('/');

			if (!string.IsNullOrEmpty(url))
			{
				url = "/" + url;
			}

			return url;
		}
	}
}
