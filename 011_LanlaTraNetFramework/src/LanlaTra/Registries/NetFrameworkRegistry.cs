/*
 * Registers .NET Framework services with a DryIoc container: a singleton AppInfo built from HTTP
 * runtime paths and the site name, configuration and file-watcher wrappers, the module instance,
 * and a singleton ConfigurationOverrides that replaces an earlier registration. Both delegates run
 * at resolve time, so IEnvironment must be resolvable by then.
 */
using DryIoc;
using DalteNo.DryIoc.Extensions;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.Core;
using DalteNo.SensorsMessages;
using DalteNo.CommonConfig;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using LanlaTra.WebModule;
using LanlaTra.WebApi;
using System;
using DalteNo;
using System.Web;
using LanlaTra.RouteCoverage;
using LanlaTra.RouteCoverage;
using Telrario.Core.RouteCoverage;
using DalteNo.Configurations;

namespace LanlaTra.Registries;

public class NetFrameworkRegistry : IContainerRegistry
{
	/// <summary>
	/// Registers all .NET Framework sensors and their services
	/// </summary>
	public void Register(IRegistrator container)
	{
		// Built once on first resolve; on Azure the site name comes from WEBSITE_SITE_NAME,
		// otherwise from SiteNameUtil.
		container.RegisterDelegate(r =>
		{
			var environment = r.Resolve<IEnvironment>();
			var appPath= HttpRuntime.AppDomainAppPath;
			var webSiteName = RuntimeUtil.IsAzureEnvironment()
				? environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")
				: SiteNameUtil.GetSiteName();
			return new AppInfo(
				r.Resolve<Config>(),
				CmdUtil.ServerPath,
				HttpRuntime.AppDomainAppVirtualPath,
				appPath,
				webSiteName,
				AppDomain.CurrentDomain.FriendlyName);
		}, Reuse.Singleton);
		container.Register<IConfigurationManager, ConfigurationManagerWrap>();

		// Needed for AppSettings since it calls into IFileWatcher
		container.Register<IFileWatcher, FileWatcherWrap>(
			setup: Setup.With(allowDisposableTransient: true));

		container.Register<TelrarioModuleInstance>();

		// Override optional configurations that config with app.config does not model for .NET Framework
		container.RegisterDelegate(context =>
		{
			var environment = context.Resolve<IEnvironment>();
			var containerFlag = environment.GetEnvironmentVariable("TELRARIO__AGENT__DOTNET__CONTAINER");
			var legacyContainerFlag = environment.GetEnvironmentVariable("AGENT__DOTNET__CONTAINER");
			// Either variable equal to "true", in any case, marks a container; an unset variable
			// compares as false.
			var isContainer = "true".Equals(containerFlag, StringComparison.InvariantCultureIgnoreCase) ||
			                  "true".Equals(legacyContainerFlag, StringComparison.InvariantCultureIgnoreCase);
			// File sources stay enabled in a container or on Azure; for example, with neither flag
			// set and not on Azure, DisableFileSource is true.
			return new ConfigurationOverrides
			{
				DisableFileSource = !isContainer && !RuntimeUtil.IsAzureEnvironment()
			};
		}, Reuse.Singleton, ifAlreadyRegistered: IfAlreadyRegistered.Replace);
	}
}
