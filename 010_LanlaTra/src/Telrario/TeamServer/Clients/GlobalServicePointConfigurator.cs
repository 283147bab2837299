using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.TeamServer.Utilities;

namespace Telrario.TeamServer.Clients
{
    /// <summary>
    /// Wrapper for configuring the app domain's global <see cref="System.Net.ServicePointManager"/> instance.
    /// </summary>
    public class GlobalServicePointConfigurator : IGlobalServicePointConfigurator
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(GlobalServicePointConfigurator));
        private readonly IConfiguration _configuration;
        private readonly IServicePointManagerWrapper _servicePointManager;
        private readonly ITlsConfigHelper _tlsConfigHelper;
        private bool _isSetup;

        /// <summary>
        /// Creates a new instance of <see cref="GlobalServicePointConfigurator"/>.
        /// </summary>
        /// <param name="configuration">The configuration that should be observed.</param>
        /// <param name="servicePointManager">
        /// The <see cref="IServicePointManagerWrapper"/> instance to configure.
        /// <para>
        /// This is used rather than the default APIs to allow for
        /// unit testing.
        /// </para>
        /// </param>
        /// <param name="tlsConfigHelper">
        /// The helper class used to attempt to load the app wide <see cref="TlsConfig"/> instance.
        /// </param>
        public GlobalServicePointConfigurator(IConfiguration configuration,
            IServicePointManagerWrapper servicePointManager,
            ITlsConfigHelper tlsConfigHelper)
        {
            _configuration = configuration;
            _servicePointManager = servicePointManager;
            _tlsConfigHelper = tlsConfigHelper;

            // Subscribe for config changes
            _configuration.ConfigChanged += OnConfigChanged;
        }

        /// <inheritdoc />
        public void Setup()
        {
            if (!_isSetup)
            {
                ApplySettings();
                _isSetup = true;
            }
        }

        /// <summary>
        /// Applies the settings to the global <see cref="System.Net.ServicePointManager"/>.
        /// <para>
        /// This method can be overridden with a custom implementation for unit testing.
        /// </para>
        /// </summary>
        protected virtual void ApplySettings()
        {
            ApplySettingsImpl(_servicePointManager);
        }

        protected void ApplySettingsImpl(IServicePointManagerWrapper servicePointManagerWrapper)
        {
            Logger.Debug(() => "Setting the default connection limit to '20'.");
            servicePointManagerWrapper.DefaultConnectionLimit = 20;

            if (_configuration.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                Logger.Info(() => "The option 'api.certificate.ignore_cert_errors' is enabled. " +
                    "TLS validation will be disabled on the current app domain.");
                servicePointManagerWrapper.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            }

            var tlsConfig = _tlsConfigHelper.Get();

            if (tlsConfig.IsSetAndValid)
            {
                Logger.Info(() => $"The option '{"api.tls_versions"}' is set to '{tlsConfig.Protocol}'." +
                    $"Updating the app domain to reflect this setting.");
                servicePointManagerWrapper.SecurityProtocol = tlsConfig.Protocol;
            }

            var teamServerUrl = _configuration.GetStringValue("api.url");

            if (teamServerUrl != null && Uri.IsWellFormedUriString(teamServerUrl, UriKind.Absolute))
            {
                Logger.Debug(() => $"Setting the connection lease timeout for '{teamServerUrl}' to '30m'.");
                servicePointManagerWrapper
                    .FindServicePoint(new Uri(teamServerUrl))
                    .ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(30).TotalMilliseconds;
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // only update our settings if things have already been setup
            if (_isSetup &&
                e.ChangedContainsAny(
                    "api.certificate.ignore_cert_errors",
                    "api.tls_versions",
                    "api.url"))
            {
                Logger.Trace(() => "A configuration change was detected, updating service point settings.");
                ApplySettings();
            }
        }

        /// <summary>
        /// Unsubscribes from events.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from config changes
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
