/*
 * Builds an optional client certificate from configuration, either by loading a certificate file
 * or by searching an X509 store. TryCreate checks the enable flag and the location setting first.
 * It maps the location text to a CertificateLocation case, then either reads the configured file
 * or hands off to RetrieveClientCertificateFromStore. Errors raised during the lookup are logged
 * and reported as false with a null certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.Configuration;
using Telrario.TeamServer4.Http.Converters;

namespace Telrario.TeamServer4.Http
{
	public class ClientCertificateFactory : IClientCertificateFactory
	{
		private readonly IConfiguration configuration;

		public ClientCertificateFactory(IConfiguration config)
		{
			this.configuration = config;
		}

		public bool TryCreate(out X509Certificate certificate)
		{
			// The out parameter starts as null, so every false return leaves the caller with no
			// certificate.
			certificate = null;

			#region Configuration Validation

			// enable?
			var enable = configuration.GetBoolValue("api.certificate.enable");
			if (!enable)
			{
				return false;
			}

			var location = configuration.GetStringValue("api.certificate.certificate_location");
			if (string.IsNullOrEmpty(location))
			{
				return false;
			}

			// Any text other than "file" or "store" becomes None, which reaches the logged error
			// in the switch and falls through to return false.
			var locationType = ConvertStringToCertificateLocation(location);

			#endregion Configuration Validation

			try
			{
				switch (locationType)
				{
					case CertificateLocation.File:
						var certFile = configuration.GetStringValue("api.certificate.cer_file");

						// Make sure the file exist before attempting to create a certificate
						if (File.Exists(certFile) == false)
						{
							Logging.LogError("Invalid value for certificate file. File does not exist:{0}", certFile);
							return false;
						}

						// the file exists, let's create a certificate
						certificate = new X509Certificate(certFile);
						// A file that exists but cannot be read as a certificate makes the
						// constructor throw. The catch below logs that and the method returns
						// false.
						return certificate != null;

					case CertificateLocation.Store:
						certificate = RetrieveClientCertificateFromStore(configuration);
						return certificate != null;

					case CertificateLocation.None:
						Logging.LogError("Unrecognized value for certificate location:{0}", location);
						break;
				}
			}
			catch (Exception e)
			{
				// The exception object is passed as the second format argument, so its full text
				// is written to the log.
				Logging.LogError("Error retrieving client certificate from location:'{0}'. Error:'{1}'.", location, e);
			}

			return false;
		}

		/// <summary>
		/// The comparison is ordinal and ignores case, so "FILE" and "Store" both match, while null
		/// or any other value gives None.
		/// </summary>
		private static CertificateLocation ConvertStringToCertificateLocation(string location)
		{
			if (string.Compare(location, "file", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return CertificateLocation.File;
			}

			if (string.Compare(location, "store", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return CertificateLocation.Store;
			}

			return CertificateLocation.None;
		}

		/// <summary>
		/// Returns null after logging on each failure: an unparsable store name, store location or
		/// find type, an empty store, no match, or an exception. Once the store object exists,
		/// finally closes it on every path, including the early returns.
		/// </summary>
		private static X509Certificate RetrieveClientCertificateFromStore(IConfiguration configuration)
		{
			X509Certificate certificate = null;
			X509Store store = null;

			try
			{
				#region Configuration Values Validation

				// retrieve store values
				var name = configuration.GetStringValue("api.certificate.store_name");
				// This Enum.TryParse overload is case-sensitive and also accepts numeric text, so
				// "My" parses to StoreName.My but "my" fails.
				if (!Enum.TryParse(name, out StoreName storeName))
				{
					Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.StoreName enum value for telrario.certificate.store_name:{0}", name);
					return null;
				}

				var location = configuration.GetStringValue("api.certificate.store_location");

				if (!Enum.TryParse(location, out StoreLocation storeLocation))
				{
					Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.StoreLocation enum value for telrario.certificate.store_location:{0}", location);
					return null;
				}

				#endregion Configuration Values Validation

				// retrieve store 
				store = new X509Store(storeName, storeLocation);
				// Read-only access is enough because certificates are only enumerated and
				// searched, never added or removed.
				store.Open(OpenFlags.ReadOnly);

				var certificatesInStore = store.Certificates;
				if (certificatesInStore.Count == 0)
				{
					Logging.LogError("Certificate store with name:'{0}' and location:'{1}' has zero certificates.", storeName, storeLocation);
					return null;
				}

				// if no direction on find type just return the first cert in the store
				var findType = configuration.GetStringValue("api.certificate.find_type");
				// An empty find type skips filtering, and the first certificate in the
				// collection's order is returned.
				if (string.IsNullOrEmpty(findType))
				{
					Logging.LogInfo(() => "Find type not specified. Returning first certificate from store.");
					return certificatesInStore[0];
				}

				if (!Enum.TryParse(findType, out X509FindType x509FindType))
				{
					Logging.LogError("Unrecognized System.Security.Cryptography.X509Certificates.X509FindType enum value for telrario.certificate.find_type:{0}", findType);
					return null;
				}

				var findValue = configuration.GetStringValue("api.certificate.find_value");
				// With validOnly set to false, expired or untrusted certificates still match; when
				// several match, the first one is taken below.
				var potentialCertificates = certificatesInStore.Find(x509FindType, findValue, false);

				if (potentialCertificates.Count == 0)
				{
					Logging.LogError("Certificate store with name:'{0}' and location:'{1}' has zero certificates that match criteria of find_type:'{2}' with find_value:'{3}'", storeName, storeLocation, x509FindType, findValue);
					return null;
				}

				certificate = potentialCertificates[0];
			}
			catch (Exception e)
			{
				Logging.LogError("Error retrieving client certificate from certificate store.Error:{0}.", e);
			}
			finally
			{
				store?.Close();
			}

			return certificate;
		}
	}
}
