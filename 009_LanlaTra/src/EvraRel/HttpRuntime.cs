/*
 * Exposes the static System.Web.HttpRuntime properties through the IHttpRuntime instance
 * interface, reading each live value on every access instead of caching it.
 */
using LanlaTraNetFramework.Abstractions;
using System;

namespace EvraRel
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
