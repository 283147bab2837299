using System;
using System.Collections.Generic;
using System.Web;
using DalteNo.Configurations;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.Model;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Product.Protect
{
    /// <summary>
    /// The ASP.NET-specific listener object for protect product.
    /// </summary>
    public class ProtectPipelineListener : IAspNetPipelineListener, IDisposable
    {
        private bool _protectEnabled;
        private readonly IConfiguration _config;
        private readonly IProtectManager _protectManager;
        private bool _disposed;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="config">Current configuration used by agent.</param>
        /// <param name="protectManager">Protect manager to handle protect product's use cases.</param>
        public ProtectPipelineListener(IConfiguration config, IProtectManager protectManager)
        {
            _config = config;
            // Subscribing before the first Configure means a change raised during construction
            // still triggers a reread; the handler only touches _config, which is already set.
            _config.ConfigChanged += OnConfigChanged;
            _protectManager = protectManager;
            Configure();
        }

        /// <summary>
        /// Configures itself according to current configuration values.
        /// </summary>
        private void Configure()
        {
            _protectEnabled = _config.GetBoolValue("protect.enable");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny(new[] { "protect.enable" }))
            {
                Configure();
            }
        }

        /// <summary>
        /// Being request part of the listener, which should be called at the beginning of Application_BeginRequest.
        /// </summary>
        /// <param name="httpContext">HttpContextBase object of the request.</param>
        /// <param name="protectInfo">Protect meta information from ProtectPipelineComponent.</param>
        public void BeginRequest(HttpContextBase httpContext, ProtectInfo protectInfo)
        {
            // BeginRequest and EndRequest read the flag separately, so a change to protect.enable
            // mid-request can deliver only one of OnRequestStart or OnRequestEnd for that request.
            if (!_protectEnabled)
            {
                return;
            }

            var parameters = new List<(string, IList<string>)>();

            // NOTE: at propagation, protectInfo.RequestData will always be null
            foreach (var keyValuePair in protectInfo.RequestData?.Parameters ?? Array.Empty<KeyValuePair<string, List<string>>>())
            {
                // Entries with a null value list are dropped, while an empty list is still passed
                // on.
                if (keyValuePair.Value != null)
                {
                    parameters.Add((keyValuePair.Key, keyValuePair.Value));
                }
            }

            // Parameters are reported only when at least one survived, and always before
            // OnRequestStart.
            if (parameters.Count > 0)
            {
                _protectManager.OnParametersResolved(protectInfo, parameters);
            }

            _protectManager.OnRequestStart(protectInfo);
        }

        /// <summary>
        /// End request part of the listener, which should be called at the end of Application_EndRequest.
        /// </summary>
        /// <param name="httpContext">HttpContextBase object of the request.</param>
        /// <param name="protectInfo">Protect meta information from ProtectPipelineComponent.</param>
        /// <param name="response">Response data to be attached to processed protect rule.</param>
        public void EndRequest(HttpContextBase httpContext, ProtectInfo protectInfo, ResponseDefinition response)
        {
            if (!_protectEnabled)
            {
                return;
            }

            _protectManager.OnRequestEnd(protectInfo, response);
        }

        /// <summary>
        /// See <see cref="IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// See <see cref="IDisposable"/>
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Detaching here stops the configuration from holding and calling this listener
                // after disposal.
                _config.ConfigChanged -= OnConfigChanged;
            }

            _disposed = true;
        }
    }
}
