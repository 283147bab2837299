using System;
using DalteNo.Utilities;

namespace DalteNo.Config
{
	/// <summary>
	/// Configuration for Team Server communication
	/// </summary>
	public class TeamServerConfig
	{
		/// <summary>
		/// The config source used to read config values.
		/// </summary>
		public IConfigSource Source { get; private set; }

		/// <summary>
		/// Configuration for Team Server communication
		/// </summary>
		public TeamServerConfig(IConfigSource source)
		{
			this.Source = source;
		}

		/// <summary>
		/// The Team Server base url
		/// </summary>
		public string Url
		{
			get
			{
				string serverUrl = Source.Values.GetAppSetting("TeamServerUrl", "https://app.teamserver.example");
				// A value that is not an absolute well-formed URI, empty included, silently falls
				// back to the default URL.
				if (Uri.IsWellFormedUriString(serverUrl, UriKind.Absolute))
				{
					return serverUrl;
				}
				else
				{
					return "https://app.teamserver.example";
				}
			}
		}

		/// <summary>
		/// Url to check when checking Team Server connectivity (login)
		/// </summary>
		public string LoginUrl { get { return this.Url + "/Telrario/"; } }

		/// <summary>
		/// Whether or not to establish a connection to the Team Server
		/// </summary>
		public bool ShouldConnect { get { return Source.Values.GetAppSetting("ShouldConnectToTeamServer", true); } }

		/// <summary>
		/// Whether or not to validate Team Server SSL certificates
		/// </summary>
		public bool ShouldValidateCert { get { return Source.Values.GetAppSetting("TeamServerValidateCert", true); } }

		/// <summary>
		/// Api key assigned to a user Team Server account (do not assign both per-user creds and service creds)
		/// </summary>
		public string ApiKey { get { return Source.Values.GetAppSetting("TeamServerApiKey"); } }

		/// <summary>
		/// Token used to identify the privileged service account that will create applications on users behalf.
		/// </summary>
		public string ServiceKey { get { return Source.Values.GetAppSetting("TeamServerServiceKey"); } }

		/// <summary>
		/// The username associated with a user Team Server account (do not assign both per-user creds and service creds)
		/// </summary>
		public string UserName { get { return Source.Values.GetAppSetting("TeamServerUserName"); } }

		/// <summary>
		/// Transient variable (not persisted) to assign the path to a proxy server to connect through.
		/// Environment variables are typically used instead.
		/// </summary>
		public string ProxyAddress { get { return Source.Values.GetAppSetting("ProxyAddress"); } }

		/// <summary>
		/// The authentication to be used for proxy, by default using NTLM - this is not Telrario authentication
		/// </summary>
		public string ProxyAuth { get { return Source.Values.GetAppSetting("ProxyAuth"); } }

		/// <summary>
		/// If proxy authentication is required, this sets the user name to be used - this is not Telrario authentication
		/// </summary>
		public string ProxyUser { get { return Source.Values.GetAppSetting("ProxyUser"); } }

		/// <summary>
		/// If proxy authentication is required, this sets the password to be used - this is not Telrario authentication
		/// </summary>
		public string ProxyPassword { get { return Source.Values.GetAppSetting("ProxyPass"); } }

		/// <summary>
		/// Require a minimum of specific version of TLS for communications with TeamServer
		/// </summary>
		public string TlsVersion { get { return Source.Values.GetAppSetting("TlsVersion"); } }
	}
}
