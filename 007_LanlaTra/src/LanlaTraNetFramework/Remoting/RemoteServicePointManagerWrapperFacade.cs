using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using LanlaTraNetFramework.Remoting.Messages;
using Telrario.TeamServer.Utilities;

namespace LanlaTraNetFramework.Remoting
{
    public class RemoteServicePointManagerWrapperFacade : IServicePointManagerWrapper
    {
        public int DefaultConnectionLimit
        {
            get { throw new NotImplementedException("Reading from this facade is not supported."); }
            set { _state.DefaultConnectionLimit = value; }
        }

        public RemoteCertificateValidationCallback ServerCertificateValidationCallback
        {
            get { throw new NotImplementedException("Reading from this facade is not supported."); }
            set { _state.ServerCertificateValidationCallback = value; }
        }

        public SecurityProtocolType SecurityProtocol
        {
            get { throw new NotImplementedException("Reading from this facade is not supported."); }
            set { _state.SecurityProtocol = value; }
        }

        public IServicePointWrap FindServicePoint(Uri uri)
        {
            // A new facade per call, but all share _state, so timeouts set through any of them
            // land in the same dictionary.
            return new ServicePointFacade(_state, uri);
        }

        public void Commit(IRemoteHttpClientMediator mediator)
        {
            var request = new ConfigureServicePointManager.Request
            {
                DefaultConnectionLimit = _state.DefaultConnectionLimit,
                SecurityProtocol = _state.SecurityProtocol,
                ServerCertificateValidationCallback = _state.ServerCertificateValidationCallback,
                ServicePointTimeout = _state.ServicePointTimeout
            };

            // Sends every recorded value in one message; calling Commit again resends the full
            // accumulated state.
            mediator.Send<ConfigureServicePointManager.Request, ConfigureServicePointManager.Response>(request);
        }

        private readonly ServicePointMangerState _state = new ServicePointMangerState();

        private class ServicePointMangerState
        {
            /// <summary>
            /// Nullable so a setting never assigned travels as null instead of a default such as
            /// zero.
            /// </summary>
            public int? DefaultConnectionLimit { get; set; }

            public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

            public SecurityProtocolType? SecurityProtocol { get; set; }

            /// <summary>
            /// Keyed by the exact Uri passed to FindServicePoint; setting a timeout again for the
            /// same Uri overwrites the earlier value rather than adding a duplicate.
            /// </summary>
            public Dictionary<Uri, int> ServicePointTimeout { get; } = new Dictionary<Uri, int>();
        }

        private class ServicePointFacade : IServicePointWrap
        {
            private readonly ServicePointMangerState _state;
            private readonly Uri _uri;

            public ServicePointFacade(ServicePointMangerState state, Uri uri)
            {
                _state = state;
                _uri = uri;
            }

            public int ConnectionLeaseTimeout {
                get { throw new NotImplementedException("Reading from this facade is not supported."); }
                set { _state.ServicePointTimeout[_uri] = value; }
            }
        }
    }
}
