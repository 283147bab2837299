/*
 * Builds IAppDomainWrap objects for a given AppDomain or for the current one.
 */
using System;

namespace DalteNo.Wrappers
{
    public interface IAppDomainWrapFactory
    {
        public IAppDomainWrap Create(AppDomain appDomain);

        public IAppDomainWrap CreateCurrentDomain();
    }
}
