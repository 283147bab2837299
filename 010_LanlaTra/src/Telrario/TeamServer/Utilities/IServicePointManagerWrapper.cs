using System;
using System.Net;
using System.Net.Security;

namespace Telrario.TeamServer.Utilities
{
    /// <summary>
    /// Abstracts the static ServicePointManage type. This type is not thread-safe.
    /// </summary>
    public interface IServicePointManagerWrapper
    {
        /// <summary>
        /// These setters change process-wide state that affects every connection, not only
        /// TeamServer ones.
        /// </summary>
        int DefaultConnectionLimit { get; set; }

        RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

        SecurityProtocolType SecurityProtocol { get; set; }

        IServicePointWrap FindServicePoint(Uri uri);
    }
}
