/*
 * Resolves the optional client certificate for outgoing API requests from configuration. It either
 * loads the certificate from a file or looks it up in an X509 certificate store. TryCreate checks
 * the enable flag and the configured location, and hands store lookups to GetCertificateFromStore,
 * which reads the store name, store location and search settings from the same configuration.
 * Every failure path logs and yields no certificate instead of throwing, so callers see either
 * true with a certificate or false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Factories
{
    public class ClientCertificateFactory : IClientCertificateFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ClientCertificateFactory));

        private readonly IConfiguration _config;

        public ClientCertificateFactory(IConfiguration config)
        {
            _config = config;
        }

        public bool TryCreate([NotNullWhen(true)] out X509Certificate? certificate)
        {
            // The out value is set to null up front so every false return leaves it null, as the
            // NotNullWhen(true) attribute requires.
            certificate = null;

            var isCertEnabled = _config.GetBoolValue("api.certificate.enable");
            if (!isCertEnabled)
            {
                return false;
            }

            // Read only after the enable check; values other than Store or File reach the default
            // branch and return false.
            var certLocation = _config.GetValue<CertificateLocation>("api.certificate.certificate_location");

            try
            {
                switch (certLocation)
                {
                    case CertificateLocation.Store:
                        // A failed store lookup has already been logged inside the helper, so a
                        // null result simply becomes false here.
                        certificate = GetCertificateFromStore(_config);
                        return certificate != null;
                    case CertificateLocation.File:
                        var certFilePath = _config.GetStringValue("api.certificate.cer_file");
                        // An empty or nonexistent path is rejected before construction, so this
                        // misconfiguration gets its own log message rather than an exception.
                        if (string.IsNullOrEmpty(certFilePath) || !File.Exists(certFilePath))
                        {
                            Logger.Error("Invalid value for certificate file. File does not exist:{0}", certFilePath);
                            return false;
                        }

                        // The X509Certificate constructor reads the file; an unreadable or
                        // malformed file throws, and the catch below handles it.
                        certificate = new X509Certificate(certFilePath);
                        return certificate != null;
                    case CertificateLocation.None:
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the store or file load is logged and turned into a false
                // result.
                Logger.Error(ex, "Error retrieving client certificate from location.");
            }

            return false;
        }

        /// <summary>
        /// Returns the selected certificate or null; each configuration problem logs an error and
        /// returns null rather than throwing.
        /// </summary>
        private static X509Certificate? GetCertificateFromStore(IConfiguration config)
        {
            X509Certificate2Collection? storeCerts = null;

            X509Certificate? clientCert = null;
            X509Store? certStore = null;

            try
            {
                var storeName = config.GetStringValue("api.certificate.store_name");
                // This Enum.TryParse overload is case-sensitive, so the setting must match a
                // StoreName member exactly, such as "My".
                if (!Enum.TryParse(storeName, out StoreName certStoreName))
                {
                    Logger.Error(
                        "Unrecognized System.Security.Cryptography.X509Certificates.StoreName enum value for telrario.certificate.store_name:{0}",
                        storeName);
                    return null;
                }

                var storeLocation = config.GetStringValue("api.certificate.store_location");
                if (!Enum.TryParse(storeLocation, out StoreLocation certStoreLocation))
                {
                    Logger.Error(
                        "Unrecognized System.Security.Cryptography.X509Certificates.StoreLocation enum value for telrario.certificate.store_location:{0}",
                        storeLocation);
                    return null;
                }

                // Kept in certStore so the finally block can close it on every exit path,
                // including the early returns below.
                certStore = new X509Store(certStoreName, certStoreLocation);
                // Read-only access is enough because the store is only searched.
                certStore.Open(OpenFlags.ReadOnly);
                storeCerts = certStore.Certificates;
                if (storeCerts.Count == 0)
                {
                    Logger.Error(
                        "Certificate store with name:'{0}' and location:'{1}' has zero certificates.",
                        certStoreName, certStoreLocation);
                    return null;
                }

                var findType = config.GetStringValue("api.certificate.find_type");
                // With no find type, whichever certificate the collection lists first is used.
                if (string.IsNullOrEmpty(findType))
                {
                    Logger.Info(() => "Find type not specified. Returning first certificate from store.");
                    clientCert = storeCerts[0];
                    return clientCert;
                }

                if (!Enum.TryParse(findType, out X509FindType certFindType))
                {
                    Logger.Error(
                        "Unrecognized System.Security.Cryptography.X509Certificates.X509FindType enum value for telrario.certificate.find_type:{0}",
                        findType);
                    return null;
                }

                var findValue = config.GetStringValue("api.certificate.find_value");
                // validOnly is false, so expired or untrusted certificates can still match; for
                // example, find_type "FindByThumbprint" with the thumbprint string as find_value.
                var matches = storeCerts.Find(certFindType, findValue, false);
                if (matches.Count != 0)
                {
                    // When several certificates match, only the first is used.
                    clientCert = matches[0];
                    return clientCert;
                }

                Logger.Error(
                    "Certificate store with name:'{0}' and location:'{1}' has zero certificates that match criteria of find_type:'{2}' with find_value:'{3}'",
                    certStoreName,
                    certStoreLocation, certFindType,
                    findValue);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error retrieving client certificate from certificate store.");
            }
            finally
            {
                // Runs for every return and exception above.
                certStore?.Close();
            }

            return clientCert;
        }
    }
}
