using System;

namespace DalteNo.Logs
{
    /// <summary>
    /// Some 3rd party loggers dont take well to the framework
    /// calling .Dispose() on a logging scope
    /// 
    /// The ILoggingScopeManager manages the logging scope's lifetime so that our
    /// code can control when it will be disposed ...
    /// 
    /// We have a concrete implementation of this interface that will ignore the framework's
    /// calls to .Dispose().
    /// 
    /// Our implementation of this interface can be called by the framework to cleanup the remnants
    /// of overridden .Dispose() method calls
    /// </summary>
    public interface ILoggingScopeManager
    {
        /// <summary>
        /// Register a scope under its id; DisposeOf ends it rather than the framework's Dispose
        /// call.
        /// </summary>
        void Add(CorrelationId correlationId, IDisposable scope);
        void DisposeOf(CorrelationId correlationId);
    }
}
