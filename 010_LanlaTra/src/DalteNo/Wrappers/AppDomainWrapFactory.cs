/*
 * Builds AppDomainWrap instances, either around a given AppDomain or around the process's current
 * one.
 */
using System;

namespace DalteNo.Wrappers
{
    public class AppDomainWrapFactory : IAppDomainWrapFactory
    {
        public IAppDomainWrap Create(AppDomain appDomain)
        {
            return new AppDomainWrap(appDomain);
        }

        public IAppDomainWrap CreateCurrentDomain()
        {
            // Delegates to Create, so both paths produce the same wrapper type.
            return Create(AppDomain.CurrentDomain);
        }
    }
}
