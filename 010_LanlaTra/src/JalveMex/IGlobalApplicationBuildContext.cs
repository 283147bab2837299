using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;


namespace JalveMex
{
    /// <summary>
    /// Defines a single instance (singleton) that is public. Choosing a singleton because this instance will serve
    /// as a global container to store builder contexts.
    /// </summary>
    public interface IGlobalApplicationBuildContext
    {
        /// <summary>
        /// Notifies Application Semi lifecycle event subscribers when the first HTTP request has been made
        /// to the web application. This event will only be raised once per Application instance.
        /// </summary>
        /// <remarks>
        /// Note for implementers:
        /// If possible, the contriations here are for the following objectives: being able to notify via this event
        /// for the following use cases:
        /// 1.) Instantiate a new instance of the application sensor (if multi-tancy turned on, or if switching active
        /// application multi-tancy occurred)
        /// 2.) Extracting application level metadata that is not available for extraction until an request has been made.
        /// </remarks>
        event EventHandler<ApplicationContextEventArgs> FirstApplicationRequest;
        
        /// <summary>
        /// GetBuildContexts returns one build context for each application builder that has been
        /// registered.
        /// </summary>
        IReadOnlyCollection<IApplicationBuildContext> GetBuildContexts();

        /// <summary>
        /// Called with the build context whose application received a request, and is what drives
        /// FirstApplicationRequest.
        /// </summary>
        void OnApplicationRequest(IApplicationBuildContext buildContext);
    }
}
