/*
 * Tracks scopes by correlation id so that a later call can dispose the matching scope.
 */
using System;
using System.Collections.Concurrent;

namespace DalteNo.Logs
{
    public class LoggingScopeManager : ILoggingScopeManager
    {
        private ConcurrentDictionary<CorrelationId, IDisposable> _loggingScopeMap = new ConcurrentDictionary<CorrelationId, IDisposable>();

        public void Add(CorrelationId correlationId, IDisposable scope)
        {
            // If the id is already present, the first scope is kept and the new one is ignored.
            _loggingScopeMap.TryAdd(correlationId, scope);
        }

        public void DisposeOf(CorrelationId correlationId)
        {
            // The entry is removed before disposal, so repeated calls for the same id do nothing.
            if (_loggingScopeMap.TryRemove(correlationId, out IDisposable scope))
            {
                scope?.Dispose();
            }
        }
    }
}
