/*
 * Picks the client certificate for team server calls from either the certificate store or a
 * certificate file, chosen by configuration. TryCreate returns false when the feature is off, the
 * location is None or unrecognized, or a lookup fails. Errors are logged, not thrown.
 * GetCertificateFromStore turns the store name, store location and find type settings into enum
 * values before it searches the store.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Configurations;
using DalteNo.Configurations.Enums;
using DalteNo.Logs;

namespace Telrario.TeamServer.Http
{
    public class ClientCertificateFactory : IClientCertificateFactory
    {
        private readonly IConfiguration _config;
        public ClientCertificateFactory(IConfiguration config)
        {
            _config = config;
        }

        public bool TryCreate(out X509Certificate certificate)
        {
            // The out value starts as null, so every false result leaves it null.
            certificate = null;

            if (!_config.GetBoolValue("api.certificate.enable"))
            {
                return false;
            }

            // Any location other than Store or File falls to the default case and gives false.
            var location = _config.GetValue<CertificateLocation>("api.certificate.certificate_location");

            try
            {
                switch (location)
                {
                    case CertificateLocation.Store:
                        certificate = GetCertificateFromStore(_config);
                        return certificate != null;
                    case CertificateLocation.File:
                        var certificateFile = _config.GetStringValue("api.certificate.cer_file");
                        // File.Exists also returns false for a null or empty path, so a missing
                        // setting is logged the same way as a missing file.
                        if (!File.Exists(certificateFile))
                        {
                            Logging.LogError("Invalid value for certificate file. File does not exist:{0}", certificateFile);
                            return false;
                        }
                        // If the file cannot be loaded as a certificate, the constructor throws,
                        // and the catch below logs the error and returns false.
                        certificate = new X509Certificate(certificateFile);
                        return certificate != null;
                    case CertificateLocation.None:
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logging.LogError(ex, "Error retrieving client certificate from location.");
            }

            return false;
        }

        private static X509Certificate GetCertificateFromStore(IConfiguration config)
        {
            X509Certificate chosenCertificate = null;
            X509Store certStore = null;

            try
            {
                var storeNameValue = config.GetStringValue("api.certificate.store_name");
                // This TryParse overload is case-sensitive, so "My" parses but "my" does not. It
                // also accepts numeric strings.
                if (!Enum.TryParse(storeNameValue, out StoreName certStoreName))
                {
                    Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.StoreName enum value for telrario.certificate.store_name:{0}", storeNameValue);
                    return null;
                }

                var storeLocationValue = config.GetStringValue("api.certificate.store_location");
                if (!Enum.TryParse(storeLocationValue, out StoreLocation storeLocation))
                {
                    Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.StoreLocation enum value for telrario.certificate.store_location:{0}", storeLocationValue);
                    return null;
                }

                certStore = new X509Store(certStoreName, storeLocation);
                // The store is opened read-only. The finally block closes it on every path,
                // including the early returns.
                certStore.Open(OpenFlags.ReadOnly);
                var certificates = certStore.Certificates;

                if (certificates.Count == 0)
                {
                    Logging.LogError("Certificate store with name:'{0}' and location:'{1}' has zero certificates.", certStoreName, storeLocation);
                    return null;
                }

                var findTypeValue = config.GetStringValue("api.certificate.find_type");
                if (string.IsNullOrEmpty(findTypeValue))
                {
                    Logging.LogInfo(() => "Find type not specified. Returning first certificate from store.");
                    // With no find type set, the first certificate in the store's order is used.
                    // No filter is applied.
                    return certificates[0];
                }

                if (!Enum.TryParse(findTypeValue, out X509FindType findType))
                {
                    Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.X509FindType enum value for telrario.certificate.find_type:{0}", findTypeValue);
                    return null;
                }

                var findValue = config.GetStringValue("api.certificate.find_value");
                // Passing false for validOnly means expired or untrusted certificates can match
                // too.
                var matchingCertificates = certificates.Find(findType, findValue, false);

                if (matchingCertificates.Count == 0)
                {
                    Logging.LogError("Certificate store with name:'{0}' and location:'{1}' has zero certificates that match criteria of find_type:'{2}' with find_value:'{3}'", certStoreName, storeLocation, findType, findValue);
                    return null;
                }

                // When several certificates match, the first one wins. This is the only place
                // chosenCertificate is set, so an exception before it leaves the result null.
                chosenCertificate = matchingCertificates[0];
            }
            catch (Exception ex)
            {
                // An exception here is logged and null is returned, and TryCreate turns that null
                // into false.
                Logging.LogError(ex, "Error retrieving client certificate from certificate store.");
            }
            finally
            {
                if (certStore != null)
                {
                    certStore.Close();
                }
            }

            return chosenCertificate;
        }
    }
}
