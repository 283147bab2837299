using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Logs;
using DalteNo.CommonConfig;

namespace Telrario.TeamServer4.Http
{
    /// <summary>
    /// Reads the client certificate for two-way TLS with the server from the api.certificate.*
    /// settings: a file (cer_file) or the certificate store (store_name, store_location, and
    /// optionally find_type and find_value). Written from its callers.
    /// </summary>
    public static class CertificateHelper
    {
        /// <summary>
        /// The configured certificate, or null when none is enabled or it cannot be read.
        /// </summary>
        public static X509Certificate GetCertificate(IConfig config)
        {
            if (!config.GetBoolValue("api.certificate.enable"))
            {
                return null;
            }

            try
            {
                var location = config.GetStringValue("api.certificate.certificate_location");
                if (string.Equals(location, "File", StringComparison.OrdinalIgnoreCase))
                {
                    var certFile = config.GetStringValue("api.certificate.cer_file");
                    if (string.IsNullOrEmpty(certFile) || !File.Exists(certFile))
                    {
                        Logging.LogError("Invalid value for certificate file. File does not exist:{0}", certFile);
                        return null;
                    }

                    return new X509Certificate(certFile);
                }

                if (string.Equals(location, "Store", StringComparison.OrdinalIgnoreCase))
                {
                    return GetCertificateFromStore(config);
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Error retrieving client certificate: {0}", e.Message);
            }

            return null;
        }

        private static X509Certificate GetCertificateFromStore(IConfig config)
        {
            var storeNameValue = config.GetStringValue("api.certificate.store_name");
            var storeLocationValue = config.GetStringValue("api.certificate.store_location");
            if (!Enum.TryParse(storeNameValue, out StoreName storeName)
                || !Enum.TryParse(storeLocationValue, out StoreLocation storeLocation))
            {
                Logging.LogError("Unrecognized certificate store name:{0} or location:{1}", storeNameValue, storeLocationValue);
                return null;
            }

            var store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var certificates = store.Certificates;
                var findTypeValue = config.GetStringValue("api.certificate.find_type");
                if (string.IsNullOrEmpty(findTypeValue))
                {
                    return certificates.Count > 0 ? certificates[0] : null;
                }

                if (!Enum.TryParse(findTypeValue, out X509FindType findType))
                {
                    Logging.LogError("Unrecognized certificate find type:{0}", findTypeValue);
                    return null;
                }

                var matches = certificates.Find(findType, config.GetStringValue("api.certificate.find_value"), false);
                return matches.Count > 0 ? matches[0] : null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
