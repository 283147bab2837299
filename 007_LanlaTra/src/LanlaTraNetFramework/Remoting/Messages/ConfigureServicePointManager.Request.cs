using LanlaTraNetFramework.Remoting.Models;
using Telrario.TeamServer.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public partial class ConfigureServicePointManager
    {
        [Serializable]
        public class Request : IRemotingRequest<Response>
        {
            /// <summary>
            /// The number of concurrent connections permitted by an System.Net.HttpWebRequest object to an Internet resource.
            /// </summary>
            /// <see cref="IServicePointManagerWrapper.DefaultConnectionLimit"/>
            public int? DefaultConnectionLimit { get; set; }

            /// <see cref="IServicePointManagerWrapper.ServerCertificateValidationCallback"/>
            public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }

            /// <see cref="IServicePointManagerWrapper.SecurityProtocol"/>
            public SecurityProtocolType? SecurityProtocol { get; set; }

            /// <summary>
            /// The length of time, in milliseconds, to wait before closing sockets that are connected to the service point but not in use.
            /// By default, the connection lease timeout is 10 minutes for HTTP and 2 minutes for HTTPs.
            /// </summary>
            /// <see cref="IServicePointManagerWrapper.FindServicePoint"/>
            public Dictionary<Uri, int> ServicePointTimeout { get; set; }
        }
    }
}
