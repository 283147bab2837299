/*
 * Produces the optional client certificate for outgoing HTTPS calls, driven entirely by
 * "api.certificate.*" configuration values. TryCreate first checks the enable flag and the
 * location setting, then loads the certificate either from a .cer file path or from a Windows
 * certificate store. The store path picks a certificate by a configured X509FindType and value, or
 * takes the first certificate when no find type is set. Every failure is logged and reported as a
 * false result with a null certificate rather than thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace Telrario.TeamServer4.Http
{
    /// <summary>
    /// A Factory to create client certificates from configuration
    /// </summary>
    public class ClientCertificateFactory : IClientCertificateFactory
    {
        /// <summary>
        /// Source of every "api.certificate.*" setting; it is read on each TryCreate call, so
        /// configuration changes are seen by later calls.
        /// </summary>
        private readonly IConfiguration _config;

        public ClientCertificateFactory(IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns true only with a non-null certificate; false covers a disabled feature, a
        /// missing or unrecognized location, a missing file, no matching store certificate and any
        /// exception.
        /// </summary>
        public bool TryCreate(out X509Certificate certificate)
        {
            // Assigned before any early return so callers always see null on a false result.
            certificate = null;

            if (!_config.GetBoolValue("api.certificate.enable"))
            {
                return false;
            }

            var certificateLocationSetting = _config.GetStringValue("api.certificate.certificate_location");
            if (string.IsNullOrEmpty(certificateLocationSetting))
            {
                return false;
            }

            // Matching ignores case, so "FILE" maps to File, while an unknown value such as
            // "registry" maps to None and is logged below.
            var certificateLocation = ParseSetting(certificateLocationSetting);
            try
            {
                switch (certificateLocation)
                {
                    case CertificateLocation.Store:
                        // Store lookups catch and log their own errors and return null, so this
                        // branch reports false without reaching the outer catch.
                        certificate = GetCertificateFromStore(_config);
                        return certificate != null;
                    case CertificateLocation.File:
                        var path = _config.GetStringValue("api.certificate.cer_file");
                        if (!File.Exists(path))
                        {
                            Logging.LogError("Invalid value for certificate file. File does not exist:{0}", path);
                            return false;
                        }
                        // Load errors from an unreadable or invalid file are caught and logged by
                        // the catch below.
                        certificate = new X509Certificate(path);
                        return certificate != null;
                    case CertificateLocation.None:
                        // Breaks out of the switch to the shared false return after logging.
                        Logging.LogError("Unrecognized value for certificate location:{0}", certificateLocationSetting);
                        break;
                }
            }
            catch (Exception e)
            {
                // The exception object is passed whole, so the log keeps its type and stack.
                Logging.LogError("Error retrieving client certificate from location:'{0}'. Error:'{1}'.", certificateLocationSetting, e);
            }

            return false;
        }

        private static CertificateLocation ParseSetting(string certificateLocationSetting)
        {
            // value has already been verified no need to do too much here.
            if (string.Compare(certificateLocationSetting, "file", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return CertificateLocation.File;
            }
            if (string.Compare(certificateLocationSetting, "store", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return CertificateLocation.Store;
            }

            return CertificateLocation.None;
        }

        /// <summary>
        /// Reads the store name, store location and optional find criteria in that order, returning
        /// null as soon as one is unusable or nothing matches.
        /// </summary>
        private static X509Certificate GetCertificateFromStore(IConfiguration config)
        {
            X509Certificate certificate = null;
            X509Store store = null;
            try
            {
                var strStoreName = config.GetStringValue("api.certificate.store_name");
                StoreName storeNameTyped;
                // Enum.TryParse here is case-sensitive and also accepts numeric strings, so "My"
                // works but "my" is rejected.
                if (!Enum.TryParse(strStoreName, out storeNameTyped))
                {
                    Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.StoreName enum value for telrario.certificate.store_name:{0}", strStoreName);
                    return null;
                }

                var strStoreLocation = config.GetStringValue("api.certificate.store_location");
                StoreLocation storeLocationTyped;
                if (!Enum.TryParse(strStoreLocation, out storeLocationTyped))
                {
                    Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.StoreLocation enum value for telrario.certificate.store_location:{0}", strStoreLocation);
                    return null;
                }

                // open the store and let it bubble up if there is an exception.
                store = new X509Store(storeNameTyped, storeLocationTyped);
                // Read-only access is enough because certificates are only read, never added or
                // removed.
                store.Open(OpenFlags.ReadOnly);

                var storeCertificates = store.Certificates;

                if (storeCertificates.Count == 0)
                {
                    Logging.LogError("Certificate store with name:'{0}' and location:'{1}' has zero certificates.", storeNameTyped, storeLocationTyped);
                    return null;
                }

                // An empty find type skips find_value entirely.
                var findTypeStr = config.GetStringValue("api.certificate.find_type");
                if (string.IsNullOrEmpty(findTypeStr))
                {
                    Logging.LogInfo(() => "Find type not specified. Returning first certificate from store.");
                    return storeCertificates[0];
                }

                X509FindType findTypeTyped;
                if (!Enum.TryParse(findTypeStr, out findTypeTyped))
                {
                    Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.X509FindType enum value for telrario.certificate.find_type:{0}", findTypeStr);
                    return null;
                }

                var findValueTyped = config.GetStringValue("api.certificate.find_value");
                // validOnly is false, so expired or untrusted certificates still match and are
                // returned.
                var storeCertificatesFound = storeCertificates.Find(findTypeTyped, findValueTyped, false);
                if (storeCertificatesFound.Count == 0)
                {
                    Logging.LogError("Certificate store with name:'{0}' and location:'{1}' has zero certificates that match criteria of find_type:'{2}' with find_value:'{3}'",
                        storeNameTyped, storeLocationTyped, findTypeTyped, findValueTyped);
                    return null;
                }

                // When several certificates match, only the first is used.
                certificate = storeCertificatesFound[0];
            }
            catch (Exception e)
            {
                // This catch also covers failures from constructing or opening the store, which
                // are logged here and yield null.
                Logging.LogError("Error retrieving client certificate from certificate store.Error:{0}.", e);
            }
            finally
            {
                // Store is null when parsing failed before it was created, hence the
                // null-conditional call; closing after returning a certificate object does not
                // affect the returned value.
                store?.Close();
            }

            return certificate;
        }
    }
}
