/*
 * Resolves a page's class name: the directive's Inherits attribute when present, otherwise a name
 * built from the file path relative to the application path.
 */
using System;
using System.Linq;
using DalteNo.Logs;
using LanlaTraNetFramework.Framework;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
	public class AspxDirectiveParser : IAspxDirectiveParser
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AspxDirectiveParser));
		private IKeyValueParser _keyValueParser;

		public AspxDirectiveParser(IKeyValueParser keyValueParser)
		{
			_keyValueParser = keyValueParser;
		}

		public string FindClass(string appPath, string filePath, IAspNetDirective directive)
		{
			if (directive != null)
			{
				var className = directive.Attributes["Inherits"];
				if (className != null)
				{
					Logger.Debug(() => $"File '{filePath}' inherits from '{className}'");

					return className;
				}
			}

			// For example, app path C:\site and file C:\site\Admin\Default.aspx give
			// Admin_Default_aspx, lowercased, so the result is ASP.admin_default_aspx.
			var url = "ASP." + filePath.Substring(appPath.Length)
				                 .TrimStart('\\')
				                 .Replace("\\", "_")
				                 .Replace(".", "_")
				                 .ToLowerInvariant();

			Logger.Debug(() => $"Returning url '{url}' for path '{filePath}'");
			return url;
		}
	}
}
