/*
 * Wraps an AppDomain so that its loaded assemblies come back as IAssemblyWrap objects.
 */
using System;
using System.Linq;

namespace DalteNo.Wrappers
{
    public class AppDomainWrap : IAppDomainWrap
    {
        readonly AppDomain _appDomain;

        public AppDomainWrap(AppDomain appDomain)
        {
            _appDomain = appDomain;
        }

        public IAssemblyWrap[] GetAssemblies()
        {
            // Each call builds new AssemblyWrap instances, so repeated calls return distinct
            // wrapper objects.
            return _appDomain.GetAssemblies().Select(i => new AssemblyWrap(i)).ToArray();
        }
    }
}
