/*
 * Debounce contracts: a disposable invokable action, and a factory with a default timeout of 2000
 * ms.
 */
using System;

namespace DalteNo
{
    public interface IDebounceAction : IDisposable
    {
        void Invoke();
    }
    
    public interface IDebounceFactory
    {
        DebounceAction Create(Action action, int timeoutMs = 2000);
    }
}
