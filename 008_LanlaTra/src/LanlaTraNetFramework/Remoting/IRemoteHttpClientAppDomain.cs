/*
 * Declares a disposable app domain handle that runs a cross-app-domain callback through
 * DoCallBack.
 */
using System;

namespace LanlaTraNetFramework.Remoting
{
    public interface IRemoteHttpClientAppDomain : IDisposable
    {
        void DoCallBack(CrossAppDomainDelegate callback);
    }
}
