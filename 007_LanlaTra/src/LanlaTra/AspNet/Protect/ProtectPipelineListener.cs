/*
 * Forwards ASP.NET request start and end to the protect manager while the protect.enable setting
 * is on. The flag is read in the constructor and read again whenever a configuration change
 * includes that key. The change handler that does this is removed by Dispose.
 */
using DalteNo.Configurations;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.Product.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using System;
using System.Web;

namespace LanlaTra.AspNet.Protect
{
    public class ProtectPipelineListener : IAspNetPipelineListener
    {
        /// <summary>
        /// Cached copy of protect.enable. BeginRequest and EndRequest check only this field and
        /// never read the configuration themselves.
        /// </summary>
        private bool _protectEnabled;
        private readonly IConfiguration _config;
        private readonly IProtectManager _protectManager;
        private bool _disposed;

        public ProtectPipelineListener(IConfiguration config,
                                        IProtectManager protectManager)
        {
            _config = config;
            _protectManager = protectManager;
            _config.ConfigChanged += OnConfigChanged;
            // The handler is subscribed before the first read, so a change that arrives during
            // construction still causes the value to be read again.
            Configure();
        }

        private void Configure()
        {
            _protectEnabled = _config.GetBoolValue("protect.enable");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("protect.enable"))
            {
                Configure();
            }
        }

        /// <summary>
        /// Called on beginning of request - after parsing request object
        /// </summary>
        public void BeginRequest(HttpContextBase httpContext, RequestData request)
        {
            if (!_protectEnabled)
            {
                return;
            }

            // global parameters
            foreach (var param in request.Parameters)
            {
                // Every non-null parameter value is reported by name before OnRequestStart is
                // called, so the parameters reach the manager ahead of the request-start call.
                if (param.Value != null)
                {
                    _protectManager.OnParameterResolved(request, param.Key, param.Value);
                }
            }

            _protectManager.OnRequestStart(request);
        }

        /// <summary>
        /// Called on end of request - before sending response
        /// </summary>
        public void EndRequest(HttpContextBase httpContext, RequestData request, ResponseDefinition response)
        {
            if (!_protectEnabled)
            {
                return;
            }

            // If protection is turned off between BeginRequest and EndRequest, the end call is
            // skipped even though the request's start was reported.
            _protectManager.OnRequestEnd(request, response);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return at once. The configuration handler is removed only when disposing
        /// is true, but the flag is set either way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _config.ConfigChanged -= OnConfigChanged;
            }

            _disposed = true;
        }
    }
}
