/*
 * Carries a TLS protocol choice and whether configuration validly set it.
 */
using System.Net;

namespace Telrario.TeamServer.Utilities
{
    public class TlsConfig
    {
        public bool IsSetAndValid { get; set; }

        public SecurityProtocolType Protocol { get; set; }
    }
}
