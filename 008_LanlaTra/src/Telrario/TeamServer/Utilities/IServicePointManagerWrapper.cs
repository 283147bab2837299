/*
 * Puts the static ServicePointManager settings behind an interface: connection limit, certificate
 * validation callback and security protocol. FindServicePoint returns an IServicePointWrap per
 * Uri, whose only member is the lease timeout.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace Telrario.TeamServer.Utilities
{
	/// <summary>
	/// Wrapper interface for ServicePointManager.
	/// https://msdn.microsoft.com/en-us/library/system.net.servicepointmanager_members(v=vs.110).aspx
	/// 
	/// </summary>
	public interface IServicePointManagerWrapper
	{
		int DefaultConnectionLimit { get; set; }
		RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }
		SecurityProtocolType SecurityProtocol { get; set; }
		IServicePointWrap FindServicePoint(Uri uri);
	}

	/// <summary>
	/// https://msdn.microsoft.com/en-us/library/system.net.servicepoint_members(v=vs.110).aspx
	/// </summary>
	public interface IServicePointWrap
	{
		/// <summary>
		/// Mirrors ServicePoint.ConnectionLeaseTimeout, which is in milliseconds; -1 means an
		/// active connection is never closed.
		/// </summary>
		int ConnectionLeaseTimeout { get; set; }
	}

}
