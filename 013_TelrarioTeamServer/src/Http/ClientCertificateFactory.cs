/*
 * Loads an optional client certificate for mutual TLS, chosen by configuration. TryCreate first
 * checks the enable flag, then reads the configured location. For a certificate store it delegates
 * to GetCertificateFromStore, which opens the store read-only and picks a certificate. For a .cer
 * file it loads the file from disk, and any other location yields nothing. Problems are logged
 * instead of thrown, so a caller only ever sees false with a null certificate.
 */
namespace Telrario.TeamServer.Http
{
    using DalteNo.Configurations;
    using DalteNo.Configurations.Enums;
    using DalteNo.Logs;
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Attempts to load a client certificate from available config sources.
    /// </summary>
    public class ClientCertificateFactory : IClientCertificateFactory
    {
        /// <summary>
        /// Read on every TryCreate call, so each new call picks up the current certificate
        /// settings.
        /// </summary>
        private readonly IConfiguration _config;

        public ClientCertificateFactory(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// If enabled, returns the client certificate using the supplied config.
        /// Otherwise, returns false with <paramref name="certificate"/> set to <see langword="null"/>.
        /// </summary>
        /// <param name="certificate">The loaded certificate, if any.</param>
        /// <returns>True if a certificate was successfully loaded, otherwise false.</returns>
        public bool TryCreate(out X509Certificate certificate)
        {
            // Set before any return so that every false path, including the disabled and exception
            // paths, leaves the out parameter null.
            certificate = null;

            if (!_config.GetBoolValue("api.certificate.enable"))
            {
                return false;
            }

            // EmbeddedResource and any other enum value fall through to the default branch below
            // and end in a false result.
            var certificateLocation = _config.GetValue<CertificateLocation>("api.certificate.certificate_location");

            try
            {
                switch (certificateLocation)
                {
                    case CertificateLocation.CertificateStore:
                        certificate = GetCertificateFromStore(_config);
                        // A null from the store lookup means that method has already logged why.
                        return certificate != null;
                    case CertificateLocation.CerFile:
                        var certFilePath = _config.GetStringValue("api.certificate.cer_file");
                        // Checked up front so a missing path gets its own log message instead of
                        // the generic exception message below.
                        if (!File.Exists(certFilePath))
                        {
                            Logging.LogError(
                                "Invalid value for certificate file. File does not exist:{0}",
                                certFilePath);
                            return false;
                        }

                        certificate = new X509Certificate(certFilePath);
                        return certificate != null;
                    default:
                        // CertificateLocation.EmbeddedResource
                        break;
                }
            }
            catch (Exception ex)
            {
                // Config reads, store access and file parsing all end here on failure; the method
                // then returns false, and the certificate is still null because the assignment
                // never completed.
                Logging.LogError(() => $"Error retrieving client certificate from location. Error:'{ex}'.");
            }

            return false;
        }

        /// <summary>
        /// Parses store name, store location and optional find type from strings, then opens the
        /// store read-only and returns the first matching certificate. Every failure is logged and
        /// yields null.
        /// </summary>
        private static X509Certificate GetCertificateFromStore(IConfiguration config)
        {
            X509Certificate certToReturn = null;
            // Declared outside the try so the finally block can close it; it stays null when
            // parsing fails before the store is opened.
            X509Store store = null;
            try
            {
                var storeNameRawValue = config.GetStringValue("api.certificate.store_name");
                // Enum.TryParse is case-sensitive here, so "My" parses to StoreName.My while "my"
                // is rejected.
                if (!Enum.TryParse(storeNameRawValue, out StoreName storeName))
                {
                    Logging.LogError(
                        "Unrecognized System.Security.Cryptography.X509Certificates.StoreName enum value for telrario.certificate.store_name:{0}",
                        storeNameRawValue);
                    return null;
                }

                var storeLocationRawValue = config.GetStringValue("api.certificate.store_location");
                if (!Enum.TryParse(storeLocationRawValue, out StoreLocation storeLocation))
                {
                    Logging.LogError(
                        "Unrecognized System.Security.Cryptography.X509Certificates.StoreLocation enum value for telrario.certificate.store_location:{0}",
                        storeLocationRawValue);
                    return null;
                }

                store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                var storeCollection = store.Certificates;

                // An empty store is reported on its own, before the find type is even read.
                if (storeCollection.Count == 0)
                {
                    Logging.LogError(
                        "Certificate store with name:'{0}' and location:'{1}' has zero certificates.",
                        storeName,
                        storeLocation);
                    return null;
                }

                var findTypeRawValue = config.GetStringValue("api.certificate.find_type");
                // With no find type configured, the first certificate in the store's enumeration
                // order is used, whichever it is.
                if (string.IsNullOrEmpty(findTypeRawValue))
                {
                    Logging.LogInfo(
                        () => "Find type not specified. Returning first certificate from store.");
                    return storeCollection[0];
                }

                if (!Enum.TryParse(findTypeRawValue, out X509FindType findType))
                {
                    Logging.LogError(
                        "Unrecognized System.Security.Cryptography.X509Certificates.X509FindType enum value for telrario.certificate.find_type:{0}",
                        findTypeRawValue);
                    return null;
                }

                var findValue = config.GetStringValue("api.certificate.find_value");
                // validOnly is false, so expired or untrusted certificates can still match; only
                // the find type and value filter the collection.
                var foundCollection = storeCollection.Find(findType, findValue, false);
                if (foundCollection.Count == 0)
                {
                    Logging.LogError(
                        "Certificate store with name:'{0}' and location:'{1}' has zero certificates that match criteria of find_type:'{2}' with find_value:'{3}'",
                        storeName,
                        storeLocation,
                        findType,
                        findValue);
                    return null;
                }

                // When several certificates match, the first in the found collection is returned.
                certToReturn = foundCollection[0];
            }
            catch (Exception ex)
            {
                Logging.LogError("Error retrieving client certificate from certificate store.Error:{0}.", ex);
            }
            finally
            {
                // Runs on every exit, including the early returns inside the try block.
                store?.Close();
            }

            return certToReturn;
        }
    }
}
