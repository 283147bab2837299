using System;
using Microsoft.Owin;

namespace LanlaTra.Owin.Reflection.ExceptionHandling
{
    /// <summary>
    /// Interface for the ExceptionHandlerFactory, which is responsible for 
    /// producing exception handlers for all supported frameworks.
    /// </summary>
    public interface IExceptionHandlerFactory
    {
        /// <summary>
        /// Attempts to look up an exception handler type that implements <paramref name="exceptionHandlerInterface"/>, 
        /// and if found, <paramref name="result"/> provides an instance (if necessary) 
        /// of the exception handler implementation that is configured .
        /// </summary>
        bool TryCreateBasedOnInterface(Type exceptionHandlerInterface, object existingExceptionHandler, out object result);

        /// <summary>
        /// Indicates whether the factory has already created this type of handler.
        /// </summary>
        bool IsCached(Type exceptionHandlerInterface);
    }
}
