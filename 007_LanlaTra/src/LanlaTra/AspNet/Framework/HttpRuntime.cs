/*
 * Exposes a few static System.Web.HttpRuntime values through the IHttpRuntime interface, reading
 * them live on each property access.
 */
using System;
using LanlaTraNetFramework.Framework;

namespace LanlaTra.AspNet.Framework
{
	public class HttpRuntime : IHttpRuntime 
	{
		public string AppDomainAppPath => System.Web.HttpRuntime.AppDomainAppPath;
		public string AppDomainAppVirtualPath => System.Web.HttpRuntime.AppDomainAppVirtualPath;
		public bool UsingIntegratedPipeline => System.Web.HttpRuntime.UsingIntegratedPipeline;
		public Version TargetFramework => System.Web.HttpRuntime.TargetFramework;
		public Version IISVersion => System.Web.HttpRuntime.IISVersion;
    }
}
