/*
 * Puts the process-wide ServicePointManager settings and per-URI service points behind interfaces.
 * Callers can read and set the connection limit, certificate validation callback, security
 * protocol and connection lease timeout without using the static class directly. Every setter
 * changes global state used by all later ServicePointManager-based connections in the AppDomain.
 */
using System;
using System.Net;
using System.Net.Security;

namespace Telrario.TeamServer.Utilities
{
    public class ServicePointManagerWrapper : IServicePointManagerWrapper
    {
        public int DefaultConnectionLimit
        {
            get => ServicePointManager.DefaultConnectionLimit;
            set => ServicePointManager.DefaultConnectionLimit = value;
        }

        public RemoteCertificateValidationCallback ServerCertificateValidationCallback
        {
            get => ServicePointManager.ServerCertificateValidationCallback;
            set => ServicePointManager.ServerCertificateValidationCallback = value;
        }

        public SecurityProtocolType SecurityProtocol
        {
            get => ServicePointManager.SecurityProtocol;
            set => ServicePointManager.SecurityProtocol = value;
        }

        public IServicePointWrap FindServicePoint(Uri uri)
        {
            // Each call wraps the ServicePoint found for the URI in a new wrapper, so setting its
            // lease timeout changes that shared ServicePoint, not a copy.
            return new ServicePointWrap(ServicePointManager.FindServicePoint(uri));
        }

        private class ServicePointWrap : IServicePointWrap
        {
            private readonly ServicePoint _servicePoint;

            public ServicePointWrap(ServicePoint servicePoint)
            {
                this._servicePoint = servicePoint;
            }

            public int ConnectionLeaseTimeout
            {
                get => this._servicePoint.ConnectionLeaseTimeout;
                set => this._servicePoint.ConnectionLeaseTimeout = value;
            }
        }
    }
}
