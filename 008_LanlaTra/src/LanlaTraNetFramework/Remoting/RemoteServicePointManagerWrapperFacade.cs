/*
 * Gathers ServicePointManager settings in local state through write-only setters, then sends them
 * all at once as one request through a mediator. Reading any property throws. FindServicePoint
 * returns a facade that shares the same state, and setting its ConnectionLeaseTimeout records a
 * timeout for that Uri. Commit copies the gathered state into a Request and sends it, so settings
 * must be assigned before Commit is called.
 */
namespace LanlaTraNetFramework.Remoting
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Security;
    using LanlaTraNetFramework.Remoting.Messages.ConfigureServicePointManager;
    using Telrario.TeamServer.Utilities;
    public class RemoteServicePointManagerWrapperFacade : IServicePointManagerWrapper
    {
        public int DefaultConnectionLimit
        {
            get => throw new NotImplementedException("Reading from this facade is not supported.");
            set => this._state.DefaultConnectionLimit = value;
        }

        public RemoteCertificateValidationCallback ServerCertificateValidationCallback
        {
            get => throw new NotImplementedException("Reading from this facade is not supported.");
            set => this._state.ServerCertificateValidationCallback = value;
        }

        public SecurityProtocolType SecurityProtocol
        {
            get => throw new NotImplementedException("Reading from this facade is not supported.");
            set => this._state.SecurityProtocol = value;
        }

        /// <summary>
        /// Each call returns a new facade over the shared _state, so timeouts set through any of
        /// them end up in the one dictionary that Commit reads.
        /// </summary>
        public IServicePointWrap FindServicePoint(Uri uri) => new ServicePointFacade(_state, uri);

        public void Commit(IRemoteHttpClientMediator mediator)
        {
            var request = new Request()
            {
                DefaultConnectionLimit = _state.DefaultConnectionLimit,
                SecurityProtocol = _state.SecurityProtocol,
                ServerCertificateValidationCallback = _state.ServerCertificateValidationCallback,
                ServicePointTimeout = _state.ServicePointTimeout,
            };

            // The returned response is not used; Commit only delivers the settings.
            mediator.Send<Request, Response>(request);
        }

        private readonly ServicePointMangerState _state = new ServicePointMangerState();

        private class ServicePointFacade : IServicePointWrap
        {
            public ServicePointFacade(ServicePointMangerState state, Uri uri)
            {
                this._state = state;
                this._uri = uri;
            }

            public int ConnectionLeaseTimeout
            {
                get => throw new NotImplementedException("Reading from this facade is not supported.");
                // Dictionary.Add throws ArgumentException when the same Uri gets a timeout twice,
                // even through two separate facades for it.
                set => this._state.ServicePointTimeout.Add(this._uri, value);
            }

            private readonly ServicePointMangerState _state;
            private readonly Uri _uri;
        }

        private class ServicePointMangerState
        {
            /// <summary>
            /// Nullable so that a setting never assigned reaches the request as null.
            /// </summary>
            public int? DefaultConnectionLimit { get; set; }
            public RemoteCertificateValidationCallback? ServerCertificateValidationCallback { get; set; }
            public Dictionary<Uri, int> ServicePointTimeout { get; } = new Dictionary<Uri, int>();
            public SecurityProtocolType? SecurityProtocol { get; set; }
        }
    }
}
