/*
 * Lists routes from precompiled ASP.NET manifests. Find takes the application path, or an empty
 * string if it is unknown, and enumerates the top-level *.compiled files in its bin folder,
 * excluding global.asax.compiled. Each file is parsed as XML, and the type and virtual path are
 * read from its root. Pages and handlers become GET Web Forms routes, ASMX files become POST
 * web-service routes, and other manifests are dropped. A read or parse failure skips only that
 * file, and a listing failure yields no routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Framework;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
	public class PrecompiledPageRouteDiscoverer : IPrecompiledPageRouteDiscoverer
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PrecompiledPageRouteDiscoverer));
		private readonly IFileWrap _file;
		private readonly IHttpRuntime _httpRuntime;

		public PrecompiledPageRouteDiscoverer(IFileWrap file, IHttpRuntime httpRuntime)
		{
			_file = file;
			_httpRuntime = httpRuntime;
		}

		public List<DiscoveredRouteItem> Find()
		{
			var appPath = _httpRuntime.AppDomainAppPath ?? string.Empty;
			// ToList forces the lazy iterator here, so the bin-folder check and all file reads run
			// inside this call.
			return FindPrecompiledPages(appPath).ToList();
		}

		private IEnumerable<DiscoveredRouteItem> FindPrecompiledPages(string appPath)
		{
			var binPath = Path.Combine(appPath, "bin");
			if (!_file.DirectoryExists(binPath))
			{
				yield break;
			}

			var compiledFiles = FindPrecompiledPageFiles(binPath);

			foreach (var file in compiledFiles)
			{
				XElement compiled;
				try
				{
					compiled = XElement.Parse(_file.ReadAllText(file));
				}
				catch (Exception e)
				{
					Logger.Warn(e, () => $"Coverage - Error reading compiled page file '{Log.Mask(file)}'.");
					continue;
				}

				// An XML element cannot repeat an attribute name, so SingleOrDefault sees at most
				// one match.
				var type = compiled.Attributes("type").SingleOrDefault()?.Value;
				var virtualPath = compiled.Attributes("virtualPath").SingleOrDefault()?.Value;
				if (virtualPath == null)
				{
					// Without a virtualPath attribute, the single filedep name is used;
					// a manifest that lists more than one filedep name is skipped.
					var fileDepNames = compiled.Descendants("filedep").SelectMany(f => f.Attributes("name")).Take(2).ToList();
					virtualPath = fileDepNames.Count == 1 ? fileDepNames[0].Value : null;
				}

				// A manifest lacking a type, or whose path could not be resolved, yields no route.
				if (type == null
				    || string.IsNullOrEmpty(type)
				    || virtualPath == null
				    || string.IsNullOrEmpty(virtualPath))
				{
					continue;
				}

				if (virtualPath.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)
				    || virtualPath.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase))
				{
					yield return new DiscoveredRouteItem(type, "ASP.NET Web Forms", "GET", virtualPath);
					continue;
				}

				// For example, a virtual path /Services/Orders.asmx reaches here and becomes a
				// POST route, while a .ascx path is skipped.
				if (!virtualPath.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				yield return new DiscoveredRouteItem(type, "ASMX Web Service", "POST", virtualPath);
			}
		}

		private List<string> FindPrecompiledPageFiles(string binPath)
		{
			try
			{
				return _file.GetFiles(binPath, "*.compiled", SearchOption.TopDirectoryOnly)
					.Where(s => !s.EndsWith("global.asax.compiled", StringComparison.OrdinalIgnoreCase))
					.ToList();
			}
			catch (Exception e)
			{
				Logger.Warn(e, () => $"Coverage - Error getting precompiled files.");
			}

			return new List<string>();
		}
	}
}
